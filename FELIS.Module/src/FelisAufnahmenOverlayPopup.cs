/*
 * Lists the media recordings for the current Einsatz number and shows a preview of the selected
 * one. The picture opens large in a full-screen layer, and the system launcher opens any file.
 * When the view loads, it runs a forced load and then polls every 12 seconds. LoadAsync rebuilds
 * the list only when a signature made of media ids, upload times and sync states changes.
 * Selection, preview, Open and the large image share _selectedItem and _selectedFilePath, and
 * ClearSelection resets all of them together. Downloads go to the app cache directory and are
 * reused while their length matches the server size.
 */
using Path = System.IO.Path;
using System.Collections.ObjectModel; using Microsoft.Maui.Controls.Shapes; using FireDB.Client.Api; using FireDB.Shared.DTOs.Media; using FireDB.Shared.Enums; namespace FELIS.Module.Popups; public sealed class FelisAufnahmenOverlayPopup:ContentView,IDisposable{
 /// <summary>
 /// _loadLock holds one slot and is taken with a zero timeout, so a load started while another runs
 /// returns at once instead of queueing. _lastLoadedEinsatznummer and _lastSignature describe the
 /// last successful load; polls compare against them to skip rebuilding.
 /// </summary>
 private readonly MediaApiClient _mediaApiClient; private readonly Func<string> _einsatznummerProvider; private readonly ObservableCollection<FelisAufnahmeListItem> _items=new(); private readonly Label _statusLabel,_viewerTitleLabel,_viewerStatusLabel,_viewerMetaLabel,_previewTypeLabel; private readonly CollectionView _list; private readonly Image _previewImage,_largeImage; private readonly Button _openButton; private readonly Grid _imageOverlay; private readonly SemaphoreSlim _loadLock=new(1,1); private CancellationTokenSource? _loadCancellation; private FelisAufnahmeListItem? _selectedItem; private string? _selectedFilePath; private string _lastLoadedEinsatznummer=string.Empty; private string _lastSignature=string.Empty; private bool _pollingActive; private bool _isDisposed;
 /// <summary>
 /// _openButton and _largeImage are created before BuildLayout and BuildImageOverlay, which place
 /// them. _imageOverlay is added after the main layout in the same Grid cell, so it draws on top
 /// while visible. The overlay's close handler reads the _imageOverlay field only at click time, so
 /// assigning it after BuildImageOverlay returns works.
 /// </summary>
 public FelisAufnahmenOverlayPopup(MediaApiClient mediaApiClient,Func<string> einsatznummerProvider){_mediaApiClient=mediaApiClient;_einsatznummerProvider=einsatznummerProvider;BackgroundColor=Color.FromArgb("#99000000");HorizontalOptions=LayoutOptions.Fill;VerticalOptions=LayoutOptions.Fill;_statusLabel=new Label{Text="Bereit.",TextColor=Color.FromArgb("#374151"),FontSize=13};_viewerTitleLabel=new Label{Text="Keine Aufnahme geoeffnet",TextColor=Color.FromArgb("#111827"),FontSize=20,FontAttributes=FontAttributes.Bold};_viewerStatusLabel=new Label{Text="Aufnahme aus der Liste auswaehlen.",TextColor=Color.FromArgb("#4B5563"),FontSize=13};_viewerMetaLabel=new Label{Text=string.Empty,TextColor=Color.FromArgb("#6B7280"),FontSize=12,LineBreakMode=LineBreakMode.WordWrap};_previewImage=new Image{Aspect=Aspect.AspectFit,BackgroundColor=Colors.White,IsVisible=false};_previewImage.GestureRecognizers.Add(new TapGestureRecognizer{Command=new Command(OpenLargeImage)});_previewTypeLabel=new Label{Text="-",FontSize=96,FontAttributes=FontAttributes.Bold,TextColor=Color.FromArgb("#6B7280"),HorizontalTextAlignment=TextAlignment.Center,VerticalTextAlignment=TextAlignment.Center};_openButton=CreateHeaderButton("Oeffnen",Color.FromArgb("#0F766E"));_openButton.Clicked+=async(_,_)=>await OpenSelectedAsync();_list=new(){ItemsSource=_items,SelectionMode=SelectionMode.Single,VerticalScrollBarVisibility=ScrollBarVisibility.Always,ItemTemplate=CreateTemplate(),EmptyView=new Label{Text="Fuer diesen Einsatz sind noch keine Aufnahmen vorhanden.",TextColor=Color.FromArgb("#6B7280"),FontSize=16,HorizontalTextAlignment=TextAlignment.Center,VerticalTextAlignment=TextAlignment.Center}};_list.SelectionChanged+=List_SelectionChanged;_largeImage=new Image{Aspect=Aspect.AspectFit,BackgroundColor=Colors.Black};_imageOverlay=BuildImageOverlay();_imageOverlay.IsVisible=false;Content=new Grid{Children={BuildLayout(),_imageOverlay}};Loaded+=async(_,_)=>{_pollingActive=true;await LoadAsync(force:true);StartPolling();};}
 /// <summary>
 /// The header's Schliessen button only raises this event; hiding or removing the view is left to
 /// the subscriber.
 /// </summary>
 public event EventHandler? CloseRequested;
 /// <summary>
 /// Polling is stopped first, so the next timer tick returns false and starts no further load. A
 /// load still awaiting the server then leaves the disposed lock alone when it ends.
 /// </summary>
 public void Dispose(){_isDisposed=true;_pollingActive=false;_loadCancellation?.Cancel();_loadCancellation?.Dispose();_loadLock.Dispose();}
 #region UI
 /// <summary>
 /// The preview frame stacks _previewTypeLabel and _previewImage in one cell. SelectAsync and
 /// ClearSelection switch between them through IsVisible. The body gives 36 percent of the width to
 /// the list and 64 percent to the viewer inside a fixed 1180 by 760 card.
 /// </summary>
 private View BuildLayout(){var close=CreateHeaderButton("Schliessen",Color.FromArgb("#374151"));close.Clicked+=(_,_)=>CloseRequested?.Invoke(this,EventArgs.Empty);var reload=CreateHeaderButton("Neu laden",Color.FromArgb("#6D28D9"));reload.Clicked+=async(_,_)=>await LoadAsync(force:true);var header=new Grid{ColumnDefinitions={new ColumnDefinition(GridLength.Star),new ColumnDefinition(GridLength.Auto),new ColumnDefinition(GridLength.Auto),new ColumnDefinition(GridLength.Auto)},ColumnSpacing=10};header.Add(new Label{Text="Aufnahmen",FontSize=26,FontAttributes=FontAttributes.Bold,TextColor=Colors.Black});header.Add(_openButton,1,0);header.Add(reload,2,0);header.Add(close,3,0);var left=new Grid{RowDefinitions={new RowDefinition(GridLength.Auto),new RowDefinition(GridLength.Star)},RowSpacing=10};left.Add(_statusLabel);left.Add(_list,0,1);var frame=new Border{Padding=0,StrokeShape=new RoundRectangle{CornerRadius=10},Stroke=Color.FromArgb("#D1D5DB"),BackgroundColor=Colors.White,Content=new Grid{Children={_previewTypeLabel,_previewImage}}};var viewer=new Grid{RowDefinitions={new RowDefinition(GridLength.Auto),new RowDefinition(GridLength.Auto),new RowDefinition(GridLength.Star)},RowSpacing=10};viewer.Add(new VerticalStackLayout{Spacing=3,Children={_viewerTitleLabel,_viewerStatusLabel,_viewerMetaLabel}});viewer.Add(frame,0,2);var body=new Grid{ColumnDefinitions={new ColumnDefinition(new GridLength(.36,GridUnitType.Star)),new ColumnDefinition(new GridLength(.64,GridUnitType.Star))},ColumnSpacing=14};body.Add(left,0,0);body.Add(viewer,1,0);var content=new Grid{RowDefinitions={new RowDefinition(GridLength.Auto),new RowDefinition(GridLength.Star)},RowSpacing=10};content.Add(header);content.Add(body,0,1);var card=new Border{WidthRequest=1180,HeightRequest=760,Padding=18,BackgroundColor=Colors.White,Stroke=Color.FromArgb("#D1D5DB"),StrokeShape=new RoundRectangle{CornerRadius=18},HorizontalOptions=LayoutOptions.Center,VerticalOptions=LayoutOptions.Center,Content=content};return card;}
 /// <summary>
 /// Closing only hides the layer; _largeImage keeps its source until OpenLargeImage sets the next
 /// one.
 /// </summary>
 private Grid BuildImageOverlay(){var close=CreateHeaderButton("Schliessen",Color.FromArgb("#374151"));close.Clicked+=(_,_)=>_imageOverlay.IsVisible=false;var header=new Grid{ColumnDefinitions={new ColumnDefinition(GridLength.Star),new ColumnDefinition(GridLength.Auto)}};header.Add(new Label{Text="Bildansicht",TextColor=Colors.White,FontSize=22,FontAttributes=FontAttributes.Bold});header.Add(close,1,0);var card=new Grid{RowDefinitions={new RowDefinition(GridLength.Auto),new RowDefinition(GridLength.Star)},RowSpacing=10,Padding=18,BackgroundColor=Color.FromArgb("#EE111111")};card.Add(header);card.Add(_largeImage,0,1);return new Grid{BackgroundColor=Color.FromArgb("#BB000000"),Padding=34,Children={card}};}
 private static Button CreateHeaderButton(string text,Color background)=>new(){Text=text,BackgroundColor=background,TextColor=Colors.White,FontAttributes=FontAttributes.Bold,HeightRequest=40,Padding=new Thickness(14,4)};
 /// <summary>
 /// Bindings use nameof on computed getters that raise no change notifications, so a row's text
 /// changes only when LoadAsync replaces the items.
 /// </summary>
 private static DataTemplate CreateTemplate()=>new(()=>{var icon=new Label{FontSize=28,FontAttributes=FontAttributes.Bold,TextColor=Colors.White,HorizontalTextAlignment=TextAlignment.Center,VerticalTextAlignment=TextAlignment.Center};icon.SetBinding(Label.TextProperty,nameof(FelisAufnahmeListItem.Icon));var title=new Label{FontSize=16,FontAttributes=FontAttributes.Bold,TextColor=Color.FromArgb("#111827"),LineBreakMode=LineBreakMode.TailTruncation};title.SetBinding(Label.TextProperty,nameof(FelisAufnahmeListItem.Title));var meta=new Label{FontSize=13,TextColor=Color.FromArgb("#4B5563"),LineBreakMode=LineBreakMode.TailTruncation};meta.SetBinding(Label.TextProperty,nameof(FelisAufnahmeListItem.MetaLine));var vehicle=new Label{FontSize=12,TextColor=Color.FromArgb("#6B7280"),LineBreakMode=LineBreakMode.TailTruncation};vehicle.SetBinding(Label.TextProperty,nameof(FelisAufnahmeListItem.VehicleLine));var text=new VerticalStackLayout{Spacing=3,Children={title,meta,vehicle}};Grid.SetColumn(text,1);var card=new Border{Margin=new Thickness(0,0,0,8),Padding=10,StrokeShape=new RoundRectangle{CornerRadius=10},Stroke=Color.FromArgb("#E5E7EB"),BackgroundColor=Color.FromArgb("#F9FAFB"),Content=new Grid{ColumnDefinitions={new ColumnDefinition(GridLength.Auto),new ColumnDefinition(GridLength.Star)},ColumnSpacing=10,Children={new Border{WidthRequest=48,HeightRequest=48,StrokeThickness=0,StrokeShape=new RoundRectangle{CornerRadius=12},BackgroundColor=Color.FromArgb("#374151"),Content=icon},text}}};return card;});
 #endregion
 #region Loading
 /// <summary>
 /// The timer repeats while the callback returns true. Returning false after Dispose or
 /// deactivation stops it. The discarded task cannot fault, because LoadAsync catches its own
 /// exceptions. Polls pass force false, so an unchanged list keeps its rows and the current
 /// selection.
 /// </summary>
 private void StartPolling()=>Dispatcher.StartTimer(TimeSpan.FromSeconds(12),()=>{if(!_pollingActive||_isDisposed)return false;_=LoadAsync(force:false);return true;});
 /// <summary>
 /// A blank provider result empties the list, selection and remembered state. With force set, or
 /// after the Einsatz number changes, the list and selection are cleared before the request, so
 /// rows from another Einsatz never stay on screen. The server rows are filtered again by a
 /// case-insensitive match and sorted newest capture first, with newer upload breaking ties. For
 /// ids m1 and m2 the signature reads "m1:&lt;upload O&gt;:&lt;state&gt;|m2:&lt;upload
 /// O&gt;:&lt;state&gt;". Errors only change the status text and leave the signature as it was.
 /// Zero items gives "0 Aufnahmen gefunden."
 /// </summary>
 private async Task LoadAsync(bool force){if(_isDisposed)return;if(!await _loadLock.WaitAsync(0))return;try{var einsatznummer=(_einsatznummerProvider()??string.Empty).Trim();if(string.IsNullOrWhiteSpace(einsatznummer)){_lastLoadedEinsatznummer=string.Empty;_lastSignature=string.Empty;_items.Clear();ClearSelection("Kein aktiver Einsatz vorhanden.");_statusLabel.Text="Kein aktiver Einsatz vorhanden.";return;}_loadCancellation?.Cancel();_loadCancellation?.Dispose();_loadCancellation=new();var token=_loadCancellation.Token;if(force||!string.Equals(_lastLoadedEinsatznummer,einsatznummer,StringComparison.OrdinalIgnoreCase)){_statusLabel.Text="Lade Aufnahmen...";_items.Clear();ClearSelection("Aufnahmen werden geladen...");}var rows=await _mediaApiClient.ListForEinsatzAsync(einsatznummer,token);token.ThrowIfCancellationRequested();var newItems=rows.Where(x=>string.Equals(x.Einsatznummer,einsatznummer,StringComparison.OrdinalIgnoreCase)).OrderByDescending(x=>x.CapturedAtUtc).ThenByDescending(x=>x.UploadedAtUtc).Select(x=>new FelisAufnahmeListItem(x)).ToList();var signature=string.Join("|",newItems.Select(x=>x.SignaturePart));if(force||!string.Equals(signature,_lastSignature,StringComparison.Ordinal)){_items.Clear();foreach(var item in newItems)_items.Add(item);if(_selectedItem!=null&&!_items.Any(x=>x.MediaId==_selectedItem.MediaId))ClearSelection("Aufnahme aus der Liste auswaehlen.");}_lastLoadedEinsatznummer=einsatznummer;_lastSignature=signature;_statusLabel.Text=_items.Count==1?"1 Aufnahme gefunden.":$"{_items.Count} Aufnahmen gefunden.";}catch(OperationCanceledException){}catch{_statusLabel.Text="Die Aufnahmen konnten nicht geladen werden.";}finally{if(!_isDisposed)_loadLock.Release();}}
 #endregion
 #region Viewer
 /// <summary>
 /// Clearing SelectedItem lets the same row be tapped again. The reset raises this handler once
 /// more with an empty selection, and that call returns at the first branch.
 /// </summary>
 private async void List_SelectionChanged(object? sender,SelectionChangedEventArgs e){if(e.CurrentSelection.FirstOrDefault() is not FelisAufnahmeListItem selected){_list.SelectedItem=null;return;}_list.SelectedItem=null;await SelectAsync(selected);}
 /// <summary>
 /// Every field from the previous selection is reset before any await, so a failed or slow preview
 /// never shows the old picture under the new title, and a download that ends after another row
 /// was chosen leaves that row's viewer alone. Only images are downloaded here; other media
 /// are fetched when Oeffnen is pressed. If the download fails, the type letter stays visible and
 /// the Open button stays enabled, so opening retries the download.
 /// </summary>
 private async Task SelectAsync(FelisAufnahmeListItem selected){_selectedItem=selected;_selectedFilePath=null;_previewImage.Source=null;_previewImage.IsVisible=false;_previewTypeLabel.IsVisible=true;_previewTypeLabel.Text=selected.Icon;_viewerTitleLabel.Text=selected.Title;_viewerStatusLabel.Text=selected.IsImage?"Bildvorschau wird geladen...":"Medium kann ueber Oeffnen gestartet werden.";_viewerMetaLabel.Text=selected.DetailLine;_openButton.IsEnabled=true;_openButton.Opacity=1;if(!selected.IsImage)return;try{var path=await DownloadToCacheAsync(selected.Item);if(_selectedItem!=selected)return;_selectedFilePath=path;_previewImage.Source=ImageSource.FromFile(path);_previewImage.IsVisible=true;_previewTypeLabel.IsVisible=false;_viewerStatusLabel.Text="Bild geladen. Klick auf das Bild oeffnet die grosse Ansicht.";}catch{if(_selectedItem==selected)_viewerStatusLabel.Text="Vorschau konnte nicht geladen werden.";}}
 /// <summary>
 /// The path saved during selection is reused only while the file still exists; otherwise the file
 /// is downloaded again. The new path is stored only if the same item is still selected.
 /// ContentType falls back to application/octet-stream, so the launcher always receives a type. Any
 /// failure, including in the launcher, produces the same message.
 /// </summary>
 private async Task OpenSelectedAsync(){if(_selectedItem is not{} selected){_viewerStatusLabel.Text="Zuerst eine Aufnahme auswaehlen.";return;}try{var path=_selectedFilePath;if(string.IsNullOrWhiteSpace(path)||!File.Exists(path)){_viewerStatusLabel.Text="Lade Datei...";path=await DownloadToCacheAsync(selected.Item);if(_selectedItem==selected)_selectedFilePath=path;}await Launcher.Default.OpenAsync(new OpenFileRequest(selected.Title,new ReadOnlyFile(path,selected.ContentType)));_viewerStatusLabel.Text="Datei geoeffnet.";}catch{_viewerStatusLabel.Text="Datei konnte nicht geoeffnet werden.";}}
 /// <summary>
 /// Tapping the preview does nothing for non-images or before the download has produced a file.
 /// </summary>
 private void OpenLargeImage(){if(_selectedItem==null||!_selectedItem.IsImage||string.IsNullOrWhiteSpace(_selectedFilePath)||!File.Exists(_selectedFilePath))return;_largeImage.Source=ImageSource.FromFile(_selectedFilePath);_imageOverlay.IsVisible=true;}
 /// <summary>
 /// Puts the viewer into its empty state and dims and disables Open; SelectAsync enables it again.
 /// </summary>
 private void ClearSelection(string status){_selectedItem=null;_selectedFilePath=null;_previewImage.Source=null;_previewImage.IsVisible=false;_previewTypeLabel.IsVisible=true;_previewTypeLabel.Text="-";_viewerTitleLabel.Text="Keine Aufnahme geoeffnet";_viewerStatusLabel.Text=status;_viewerMetaLabel.Text=string.Empty;_openButton.IsEnabled=false;_openButton.Opacity=.45;}
 /// <summary>
 /// The extension is used only when OriginalFilename is blank. For MediaId m1, no filename and
 /// image/png, the name is "m1.png" and the path is "felis-aufnahme-m1-m1.png" in the cache
 /// directory. A cached file is reused only when its length equals SizeBytes. Otherwise File.Create
 /// truncates and rewrites it.
 /// </summary>
 private async Task<string> DownloadToCacheAsync(FirstGlimpseMediaReadDto item){var ext=GetExtension(item);var name=SanitizeFileName(string.IsNullOrWhiteSpace(item.OriginalFilename)?$"{item.MediaId}{ext}":item.OriginalFilename);var path=Path.Combine(FileSystem.CacheDirectory,$"felis-aufnahme-{item.MediaId}-{name}");if(File.Exists(path)&&new FileInfo(path).Length==item.SizeBytes)return path;await using var stream=await _mediaApiClient.DownloadAsync(item.MediaId);await using var file=File.Create(path);await stream.CopyToAsync(file);return path;}
 #endregion
 #region Helpers
 /// <summary>
 /// The filename's own extension wins, and the content-type table applies only when the filename
 /// has none. For a blank filename with video/mp4 the result is ".mp4"; an unknown or missing type
 /// gives ".bin".
 /// </summary>
 private static string GetExtension(FirstGlimpseMediaReadDto item){var ext=Path.GetExtension(item.OriginalFilename);if(!string.IsNullOrWhiteSpace(ext))return ext;return(item.ContentType??string.Empty).ToLowerInvariant()switch{"image/jpeg"=>".jpg","image/png"=>".png","video/mp4"=>".mp4","audio/mpeg"=>".mp3","audio/mp4"=>".m4a","audio/wav"=>".wav",_=>".bin"};}
 /// <summary>
 /// Each character that is invalid in file names on the current platform becomes '_', so the length
 /// is kept; "a/b.jpg" becomes "a_b.jpg".
 /// </summary>
 private static string SanitizeFileName(string value){var chars=Path.GetInvalidFileNameChars();return new string(value.Select(ch=>chars.Contains(ch)?'_':ch).ToArray());}
 public sealed class FelisAufnahmeListItem{public FelisAufnahmeListItem(FirstGlimpseMediaReadDto item)=>Item=item;public FirstGlimpseMediaReadDto Item{get;}public string MediaId=>Item.MediaId;public string SignaturePart=>$"{Item.MediaId}:{Item.UploadedAtUtc:O}:{Item.SyncState}";public string Title=>string.IsNullOrWhiteSpace(Item.OriginalFilename)?($"{TypeDisplay} {ShortDeviceId}"):Item.OriginalFilename;public string Icon=>Item.MediaType switch{FirstGlimpseMediaType.Photo=>"F",FirstGlimpseMediaType.Video=>"V",FirstGlimpseMediaType.Audio=>"A",_=>"M"};public string TypeDisplay=>Item.MediaType switch{FirstGlimpseMediaType.Photo=>"Foto",FirstGlimpseMediaType.Video=>"Video",FirstGlimpseMediaType.Audio=>"Audio",_=>"Medium"};public string SourceDisplay=>NormalizeSource(Item.SourceApp??Item.ClientId);public string ContentType=>string.IsNullOrWhiteSpace(Item.ContentType)?"application/octet-stream":Item.ContentType;public bool IsImage=>Item.MediaType==FirstGlimpseMediaType.Photo||ContentType.StartsWith("image/",StringComparison.OrdinalIgnoreCase);public string MetaLine=>$"{CapturedAtDisplay} | {SourceDisplay} | {FormatBytes(Item.SizeBytes)}";public string VehicleLine=>string.IsNullOrWhiteSpace(Item.FahrzeugId)?$"Geraet: {ShortDeviceId}":$"{Item.FahrzeugKennung??Item.FahrzeugName??Item.FahrzeugId} | Geraet: {ShortDeviceId}";public string DetailLine=>$"{TypeDisplay} | {SourceDisplay} | {CapturedAtDisplay}\n{VehicleLine}\nContent-Type: {ContentType}";private string CapturedAtDisplay=>Item.CapturedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");private string ShortDeviceId=>string.IsNullOrWhiteSpace(Item.DeviceId)?"-":Item.DeviceId.Length<=18?Item.DeviceId:Item.DeviceId[..18]+"...";private static string NormalizeSource(string? value)=>(value??string.Empty).Trim().ToLowerInvariant() switch{"firebuddy-tablet"=>"FireBuddy","first-glimpse"=>"First Glimpse","felis"=>"FELIS","" => "Unbekannte Quelle",_ => value!.Trim()};private static string FormatBytes(long bytes)=>bytes<1024?$"{bytes} B":bytes<1048576?$"{Math.Round(bytes/1024d,1)} KB":$"{Math.Round(bytes/1024d/1024d,1)} MB";}
 #endregion
}
