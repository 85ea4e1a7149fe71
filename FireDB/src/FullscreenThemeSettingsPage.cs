/*
 * Edits the colour tokens of fullscreen windows, either the global scheme or a per-view override
 * for the two views in the picker, with a live preview. The constructor builds one text entry and
 * one swatch button per token from Clusters, and every text change repaints the preview. Loading
 * runs when the page loads and whenever the picker changes. It reads the settings revision, the
 * global effective tokens and the selected view's tokens. Saving checks contrast pairs first, then
 * stores the values with the revision and reloads.
 */
using FireDB.Client.Api; using FireDB.Services.Platform; using FireDB.Shared.DTOs.Platform; namespace FireDB.Views;
/// <summary>
/// Token names are keys into entries and swatches, and with a "Fullscreen" prefix they are keys
/// into provider.DefaultTokens.
/// </summary>
public sealed class FullscreenThemeSettingsPage : ContentPage { static readonly (string Group,string[] Items)[] Clusters = [("Hintergrund",["WindowBackground"]),("Navigation",["NavigationBackground","NavigationForeground","NavigationSelectedBackground","NavigationSelectedForeground"]),("Überschriften",["HeaderBackground","HeaderForeground"]),("Oberflächen",["SurfaceBackground","SurfaceForeground","SurfaceBorder"]),("Tabellen & Filter",["NeutralBackground","NeutralForeground","NeutralBorder","NeutralAlternateBackground"]),("Primäraktionen",["PrimaryAccent","PrimaryAccentForeground","PrimaryAccentSoft"]),("Sekundäraktionen",["SecondaryActionBackground","SecondaryActionForeground","SecondaryActionBorder"]),("Statusfarben",["StatusSuccess","StatusWarning","StatusCritical","StatusInfo","StatusNeutral"])];
 /// <summary>
 /// revision is taken from the last load and sent back on save. globalTokens holds the global
 /// effective values that an inheriting view's values are compared against when saving.
 /// </summary>
 readonly IFullscreenThemeProvider provider; readonly PlatformSettingsApiClient api; readonly Dictionary<string,Entry> entries=new(); readonly Dictionary<string,Button> swatches=new(); readonly Picker target; readonly Switch inherit; readonly Grid preview=new Grid{Padding=10,ColumnDefinitions={new ColumnDefinition(GridLength.Star),new ColumnDefinition(GridLength.Star)},RowDefinitions={new RowDefinition(GridLength.Auto),new RowDefinition(GridLength.Auto),new RowDefinition(GridLength.Auto),new RowDefinition(GridLength.Auto)}}; IReadOnlyDictionary<string,string> globalTokens=new Dictionary<string,string>(); long revision;
 /// <summary>
 /// If both flags are set, shift planning wins (index 2). With neither set, the picker starts on
 /// the global scheme (index 0).
 /// </summary>
 public FullscreenThemeSettingsPage(IFullscreenThemeProvider provider, PlatformSettingsApiClient api,bool selectAao=false,bool selectShiftPlanning=false){this.provider=provider;this.api=api;Title="Vollbild-Fenster – Farbschema";ToolbarItems.Add(new ToolbarItem{Text="Schließen",Command=new Command(async()=>await Navigation.PopModalAsync())});target=new Picker{ItemsSource=new[]{"Globales Vollbildschema","Alarm- und Ausrückeordnung","Schichtplan"},SelectedIndex=selectShiftPlanning?2:selectAao?1:0};inherit=new Switch();
 var layout=new VerticalStackLayout{Padding=18,Spacing=10}; layout.Children.Add(new Label{Text="Vollbild-Fenster – Farbschema",FontSize=24,FontAttributes=FontAttributes.Bold});layout.Children.Add(target);layout.Children.Add(new HorizontalStackLayout{Children={inherit,new Label{Text="Globales Schema erben",VerticalTextAlignment=TextAlignment.Center}}});
 // The swatch changes only when the text parses as a colour, so a half-typed value keeps the last
 // valid swatch. The preview is still repainted on every keystroke.
 foreach(var c in Clusters){layout.Add(new Label{Text=c.Group,FontSize=18,FontAttributes=FontAttributes.Bold});foreach(var token in c.Items){var e=new Entry{Placeholder="#RRGGBB",MaxLength=7};var s=new Button{Text="Farbe",WidthRequest=72};e.TextChanged+=(_,_)=>{if(Color.TryParse(e.Text,out var col))s.BackgroundColor=col;Preview();};s.Clicked+=async(_,_)=>await ChooseColor(token);entries[token]=e;swatches[token]=s;var row=new Grid{ColumnDefinitions={new ColumnDefinition(GridLength.Star),new ColumnDefinition(110),new ColumnDefinition(76),new ColumnDefinition(105)}};row.Add(new Label{Text=token,VerticalTextAlignment=TextAlignment.Center},0,0);row.Add(e,1,0);row.Add(s,2,0);row.Add(new Label{Text="Standard "+provider.DefaultTokens["Fullscreen"+token],FontSize=11,VerticalTextAlignment=TextAlignment.Center},3,0);layout.Add(row);}}
 // BuildPreview adds the preview children in a fixed order, and Preview addresses them by that
 // index.
 BuildPreview();layout.Add(new Label{Text="Live Preview",FontSize=18,FontAttributes=FontAttributes.Bold});layout.Add(preview);
        var save=new Button{Text="Speichern"};save.Clicked+=Save;var reset=new Button{Text="Standard wiederherstellen"};reset.Clicked+=async(_,_)=>await LoadDefaults(); var global=new Button{Text="Globales Schema übernehmen"};global.Clicked+=async(_,_)=>await LoadGlobal(); var viewReset=new Button{Text="View Override entfernen"};viewReset.Clicked+=Reset;layout.Add(new HorizontalStackLayout{Children={reset,global,viewReset,save}});
 // The picker handler is attached after SelectedIndex was set in the constructor, so the first
 // load comes only from Loaded.
 Content=new ScrollView{Content=layout};target.SelectedIndexChanged+=async(_,_)=>await LoadThemeSafe();Loaded+=async(_,_)=>await LoadThemeSafe();}
 /// <summary>
 /// Null selects the global scheme. Save, Reset and LoadTheme all branch on this.
 /// </summary>
 string? ViewKey=>target.SelectedIndex==1?"fullscreen.aao":target.SelectedIndex==2?"fullscreen.shiftplanning":null;
 /// <summary>
 /// Load failures from either event handler become an alert instead of escaping the async lambda.
 /// </summary>
 async Task LoadThemeSafe(){try{await LoadTheme();}catch(Exception ex){await DisplayAlert("Farbschema","Die Einstellungen konnten nicht geladen werden. "+ex.Message,"OK");}}
 /// <summary>
 /// Tokens missing from the view's effective set clear their entry (null text). The inherit switch
 /// mirrors the stored flag.
 /// </summary>
 async Task LoadTheme(){var root=await api.GetSettingsAsync();revision=root.SettingsRevision;globalTokens=(await provider.LoadAsync(null)).EffectiveTokens;var d=await provider.LoadAsync(ViewKey);inherit.IsToggled=d.InheritsGlobal;foreach(var e in entries)e.Value.Text=d.EffectiveTokens.GetValueOrDefault(e.Key);Preview();}
 /// <summary>
 /// Copies the global values into the entries without saving. The user still has to press save.
 /// </summary>
 async Task LoadGlobal(){globalTokens=(await provider.LoadAsync(null)).EffectiveTokens;foreach(var e in entries)e.Value.Text=globalTokens.GetValueOrDefault(e.Key);Preview();}
 /// <summary>
 /// Defaults are looked up with the "Fullscreen" prefix, only the entries change, and nothing is
 /// stored until save.
 /// </summary>
 Task LoadDefaults(){foreach(var e in entries)e.Value.Text=provider.DefaultTokens.GetValueOrDefault("Fullscreen"+e.Key);Preview();return Task.CompletedTask;}
 /// <summary>
 /// Blank entries are dropped and the rest are trimmed and upper-cased. For a view with inherit on,
 /// values equal to global (ignoring case) are left out. For example, global "#062a49" against
 /// entry "#062A49" is not stored. The global scheme always sends the inherit flag as false.
 /// </summary>
 async void Save(object? sender,EventArgs e){var values=entries.Where(x=>!string.IsNullOrWhiteSpace(x.Value.Text)).ToDictionary(x=>x.Key,x=>x.Value.Text.Trim().ToUpperInvariant());if(!ThemeContrastValidator.Validate(values,out var message)){await DisplayAlert("Kontrast",message,"OK");return;}var store=ViewKey!=null&&inherit.IsToggled?values.Where(x=>!globalTokens.TryGetValue(x.Key,out var g)||!string.Equals(g,x.Value,StringComparison.OrdinalIgnoreCase)).ToDictionary(x=>x.Key,x=>x.Value):values;try{await provider.SaveAsync(ViewKey,ViewKey!=null&&inherit.IsToggled,store,revision);await DisplayAlert("Farbschema","Gespeichert und angewendet.","OK");await LoadTheme();}catch(Exception ex){await DisplayAlert("Farbschema",ex.Message,"OK");}}
 /// <summary>
 /// Only a view override can be removed. For the global scheme the user is pointed to restore
 /// defaults and save instead.
 /// </summary>
 async void Reset(object? sender,EventArgs e){if(ViewKey==null){await DisplayAlert("Hinweis","Für das globale Schema bitte Standard wiederherstellen und speichern.","OK");return;}try{await provider.ResetViewAsync(ViewKey);await LoadTheme();}catch(Exception ex){await DisplayAlert("Farbschema",ex.Message,"OK");}}
 /// <summary>
 /// The sheet returns null or the cancel text when nothing is picked. Setting the entry text fires
 /// TextChanged, which updates the swatch and preview.
 /// </summary>
 async Task ChooseColor(string token){string[] presets={"#062A49","#0867BE","#0878E8","#FFFFFF","#F4F7FB","#16875D","#C87900","#D9363E","#1479C9","#68788A"};var c=await DisplayActionSheet($"{token} – Farbe auswählen","Abbrechen",null,presets);if(c is not null and not "Abbrechen")entries[token].Text=c;}
 /// <summary>
 /// Children without coordinates go to cell (0,0). The surface label (index 2) and the status label
 /// (index 5) span both columns.
 /// </summary>
 void BuildPreview(){preview.Add(new Label{Text="Navigation",AutomationId="FullscreenThemePreviewNavigation",Padding=8});preview.Add(new Label{Text="Section Header",AutomationId="FullscreenThemePreviewHeader",Padding=8},1,0);preview.Add(new Label{Text="Surface / Card · Table Header",AutomationId="FullscreenThemePreviewSurface",Padding=8},0,1);preview.Add(new Button{Text="Primär",AutomationId="FullscreenThemePreviewPrimary"},0,2);preview.Add(new Button{Text="Sekundär",AutomationId="FullscreenThemePreviewSecondary"},1,2);preview.Add(new Label{Text="● Success   ▲ Warning   ✖ Critical",AutomationId="FullscreenThemePreviewStatus",Padding=8},0,3);((Label)preview.Children[2]).SetValue(Grid.ColumnSpanProperty,2);((Label)preview.Children[5]).SetValue(Grid.ColumnSpanProperty,2);}
 /// <summary>
 /// C falls back to a fixed colour when the entry is missing or unparsable. Only the tokens named
 /// here affect the preview. The count check skips repainting until all six preview children exist.
 /// </summary>
 void Preview(){Color C(string key,string fallback)=>Color.TryParse(entries.GetValueOrDefault(key)?.Text,out var x)?x:Color.FromArgb(fallback);preview.BackgroundColor=C("SurfaceBackground","#FFFFFF");if(preview.Children.Count>5){((Label)preview.Children[0]).BackgroundColor=C("NavigationBackground","#062A49");((Label)preview.Children[0]).TextColor=C("NavigationForeground","#FFFFFF");((Label)preview.Children[1]).BackgroundColor=C("HeaderBackground","#0867BE");((Label)preview.Children[1]).TextColor=C("HeaderForeground","#FFFFFF");((Label)preview.Children[2]).TextColor=C("SurfaceForeground","#132238");((Button)preview.Children[3]).BackgroundColor=C("PrimaryAccent","#0867BE");((Button)preview.Children[3]).TextColor=C("PrimaryAccentForeground","#FFFFFF");((Button)preview.Children[4]).BackgroundColor=C("SecondaryActionBackground","#FFFFFF");((Button)preview.Children[4]).TextColor=C("SecondaryActionForeground","#0867BE");((Label)preview.Children[5]).TextColor=C("StatusSuccess","#16875D");}}}
/// <summary>
/// Each pair is a background token and the foreground token drawn on it. Both must be present and
/// parseable for validation to pass.
/// </summary>
public static class ThemeContrastValidator { static readonly(string,string)[] Pairs={("NavigationBackground","NavigationForeground"),("HeaderBackground","HeaderForeground"),("SurfaceBackground","SurfaceForeground"),("PrimaryAccent","PrimaryAccentForeground"),("SecondaryActionBackground","SecondaryActionForeground")};
 /// <summary>
 /// Stops at the first failing pair. A missing or blank token in any pair fails as an invalid
 /// colour before contrast is checked. The 4.5 threshold is the WCAG AA ratio for normal text.
 /// </summary>
 public static bool Validate(IReadOnlyDictionary<string,string> values,out string message){foreach(var (bg,fg)in Pairs){if(!values.TryGetValue(bg,out var b)||!values.TryGetValue(fg,out var f)||!Color.TryParse(b,out _)||!Color.TryParse(f,out _)){message=$"Ungültige Farbe in {bg}/{fg}.";return false;}if(Ratio(b,f)<4.5){message=$"Kontrast von {bg}/{fg} ist zu gering.";return false;}}message="Kontrastprüfung bestanden.";return true;}
 /// <summary>
 /// Linearises each sRGB channel (0–1), weights them into relative luminance, and returns
 /// (lighter+0.05)/(darker+0.05). For example, white (1.0) on black (0.0) gives 1.05/0.05 = 21, and
 /// equal colours give 1.
 /// </summary>
 static double Ratio(string a,string b){double L(string hex){var c=Color.FromArgb(hex);double F(float x)=>x<=0.03928?x/12.92:Math.Pow((x+0.055)/1.055,2.4);return .2126*F(c.Red)+.7152*F(c.Green)+.0722*F(c.Blue);}var x=L(a);var y=L(b);return (Math.Max(x,y)+.05)/(Math.Min(x,y)+.05);}}
