/*
 * Edits who and what took part in one Einsatz: the member list, the functions and the vehicles.
 * setEinsatz fills three observable collections from an EinsatzReadDto, and those collections are
 * bound to stack layouts in the constructor. Their CollectionChanged events drive which sections
 * are enabled. Member selection flows from a text or field search into XFCV_Mitglieder, then into
 * a function picker fed by sucheFunktion, which queries the shared DefaultDatabaseContext. The
 * visibility toggles across the handlers form a step order: pick a member, pick a function, then
 * the vehicle container is enabled.
 */
using CommunityToolkit.Maui.Alerts;
using FireDB.Abstraction.Services;
using FireDB.Helper;
using FireDB.Models;
using FireDB.Shared;
using FireDB.Shared.Helper;
using FireDB.Views.Popups;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using CommunityToolkit.Maui.Core;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Text.Json;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using FireDB.PIM.DB_Contracts;
using FireDB.PIM.DB_Contexts;
using FireDB.PIM.DB_Services;
using FireDB.PIM.DB_Services.Abstraction;

namespace FireDB.Views;

public partial class View_Einsatzbeteiligung : ContentView
{
    private IEinsatzService _service;
    private DefaultDatabaseContext _context;
    private EinsatzReadDto _einsatz;
    private ObservableCollection<EinsatzPersonAssignment>? _funktionZugewiesen = new ObservableCollection<EinsatzPersonAssignment>();
    private ObservableCollection<EinsatzPersonAssignmentListItem>? _personenZugewiesen = new ObservableCollection<EinsatzPersonAssignmentListItem>();
    private ObservableCollection<EinsatzPersonAssignmentListItem>? _mitgliederAusgewaehlt = new ObservableCollection<EinsatzPersonAssignmentListItem>();
    private ObservableCollection<EinsatzAssignedFahrzeug>? _fahrzeugZugewiesen = new ObservableCollection<EinsatzAssignedFahrzeug>();
    private ObservableCollection<EinsatzFunktionListItem> _funktionenAusgewaehlt = new();
    private FwFunktion? _funktionAusgewaehlt;
    private Person? _mitgliedAusgewaehlt;
    
    public View_Einsatzbeteiligung()
	{
		InitializeComponent();
        // Both services come from ServiceHelper rather than the constructor, so the view can be
        // created from XAML without arguments.
        _context = ServiceHelper.GetService<DefaultDatabaseContext>();
        _service = ServiceHelper.GetService<IEinsatzService>();
        // The layouts are bound to the field instances themselves, so the properties below must
        // not swap in new collections. Their setters only reassign the field, so the bindings and
        // the CollectionChanged subscriptions would stay on the old objects.
        this.XSTK_Funktionen.ItemsSource = _funktionZugewiesen;
        this.XSTK_ausgewaehlteMitglieder.ItemsSource = _personenZugewiesen;
        this.XSTK_Fahrzeuge.ItemsSource = _fahrzeugZugewiesen;

        this._personenZugewiesen.CollectionChanged += OnListCountChanged;
        this._funktionZugewiesen.CollectionChanged += OnListCountChanged;
        this._fahrzeugZugewiesen.CollectionChanged += OnListCountChanged;
    }

    /// <summary>
    /// Builds a card template with a two-column grid. The left column shows einsatznummer and
    /// einsatzstartdatum, formatted as dd.MM.yyyy. The right column shows einsatzschadenart and
    /// einsatzstrasse. A second row spanning both columns holds einsatzort. Binding paths are plain
    /// strings, so a renamed property only fails silently at runtime.
    /// </summary>
    private static DataTemplate CreateEinsatzTemplate()
    {
        return new DataTemplate(() =>
        {
            var border = new Border
            {
                Padding = new Thickness(12),
                Margin = new Thickness(0, 6),
                StrokeThickness = 1,
                BackgroundColor = Colors.LightGreen,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(14) }
            };
            // The stroke follows the app theme: the first brush is used in light theme and the
            // second in dark theme.
            border.SetAppTheme<Brush>(Border.StrokeProperty,
                new SolidColorBrush(Color.FromArgb("#E5E5E5")),
                new SolidColorBrush(Color.FromArgb("#3A3A3A")));

            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)
                },
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                },
                ColumnSpacing = 12
            };

            var linkeSpalte = new VerticalStackLayout();

            var nummerLabel = new Label { FontAttributes = FontAttributes.Bold };
            nummerLabel.SetBinding(Label.TextProperty, "einsatznummer");
            linkeSpalte.Children.Add(nummerLabel);

            var datumLabel = new Label { FontSize = 12 };
            datumLabel.SetBinding(Label.TextProperty, new Binding("einsatzstartdatum", stringFormat: "{0:dd.MM.yyyy}"));
            linkeSpalte.Children.Add(datumLabel);

            grid.Children.Add(linkeSpalte);

            var rechteSpalte = new VerticalStackLayout { Spacing = 2 };
            Grid.SetColumn(rechteSpalte, 1);

            var schadenartLabel = new Label { FontAttributes = FontAttributes.Bold };
            schadenartLabel.SetBinding(Label.TextProperty, "einsatzschadenart");
            rechteSpalte.Children.Add(schadenartLabel);

            var strasseLabel = new Label { FontSize = 12, LineBreakMode = LineBreakMode.TailTruncation };
            strasseLabel.SetBinding(Label.TextProperty, "einsatzstrasse");
            rechteSpalte.Children.Add(strasseLabel);

            grid.Children.Add(rechteSpalte);

            var ortLabel = new Label { FontSize = 11, Opacity = 0.7, LineBreakMode = LineBreakMode.TailTruncation };
            Grid.SetRow(ortLabel, 1);
            Grid.SetColumnSpan(ortLabel, 2);
            ortLabel.SetBinding(Label.TextProperty, "einsatzort");
            grid.Children.Add(ortLabel);

            border.Content = grid;
            return border;
        });
    }

    /// <summary>
    /// Runs after every add, remove or clear on any of the three collections, including once per
    /// item while setEinsatz loads. Only the count of _personenZugewiesen matters. With zero
    /// members, functions and vehicles are disabled. Otherwise the functions view is enabled and
    /// the vehicles view is still set disabled.
    /// </summary>
    private void OnListCountChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        if(this._personenZugewiesen.Count == 0)
        {
            this.XCV_Funktionen.IsEnabled = false;
            this.XCV_Fahrzeuge.IsEnabled = false;
        }
        else
        {
            this.XCV_Funktionen.IsEnabled = true;
            this.XCV_Fahrzeuge.IsEnabled = false;
        }
    }

    public ObservableCollection<EinsatzPersonAssignmentListItem>? PersonenZugewiesen
    {
        get { return _personenZugewiesen; }
        set { _personenZugewiesen = value; OnPropertyChanged(); }
    }

    public ObservableCollection<EinsatzFunktionListItem> FunktionenAusgewaehlt
    {
        get { return _funktionenAusgewaehlt; }
        set { _funktionenAusgewaehlt = value; OnPropertyChanged(); }
    }

    public ObservableCollection<EinsatzPersonAssignmentListItem>? MitgliederAusgewaehlt
    {
        get { return _mitgliederAusgewaehlt; }
        set { _mitgliederAusgewaehlt = value; OnPropertyChanged(); }
    }

    public ObservableCollection<EinsatzAssignedFahrzeug> FahrzeugAssignedListe
    {
        get { return _fahrzeugZugewiesen; }
        set { _fahrzeugZugewiesen = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Replaces the whole editor state with the given Einsatz. All three lists are cleared first,
    /// so calling it twice does not duplicate entries. Null lists and null entries in the DTO are
    /// skipped.
    /// </summary>
    public void setEinsatz(EinsatzReadDto einsatz)
    {
        this._einsatz = einsatz;

        this._personenZugewiesen.Clear();
        this._funktionZugewiesen.Clear();
        this._fahrzeugZugewiesen.Clear();
        this.XSTK_ausgewaehlteMitglieder.IsVisible = false;

        if (_einsatz.personenAssignments != null)
        {
            foreach(var person in _einsatz.personenAssignments)
            {
                if (person == null)
                    continue;

                // An unknown function id does not drop the person; the title falls back to the
                // literal "FEHLER".
                String funktionsTitle = DefaultController.loadFwFunktionNameById(person.fw_funktionId) ?? "FEHLER";

                // A humanId is first looked up as a member, then as a FunktionsfremdePerson. If
                // neither lookup finds it, the assignment is skipped and not shown. Both branches
                // build the same list item; only the name source differs.
                Person? p = DefaultController.loadMitgliedById(person.humanId);
                if(p == null)
                {
                    FunktionsfremdePerson? fp = DefaultController.loadFunktionsfremdeById(person.humanId);
                    if (fp == null)
                        continue;

                    _personenZugewiesen.Add(new EinsatzPersonAssignmentListItem
                    {
                        HumanId = person.humanId,
                        personenId = person.personenId,
                        anzeigeText = fp.vorname + " " + fp.nachname,
                        einsatzFunktitle =  funktionsTitle,
                        fw_funktionId = person.fw_funktionId,
                        FunktionTitle = funktionsTitle,
                        schichtId = person.schichtId,
                        einsatzstellenId = person.einsatzstellenId
                    });
                }
                else
                {
                    _personenZugewiesen.Add(new EinsatzPersonAssignmentListItem
                    {
                        HumanId = person.humanId,
                        personenId = person.personenId,
                        anzeigeText = p.vorname + " " + p.nachname,
                        einsatzFunktitle = funktionsTitle,
                        fw_funktionId = person.fw_funktionId,
                        FunktionTitle = funktionsTitle,
                        schichtId = person.schichtId,
                        einsatzstellenId = person.einsatzstellenId
                    });
                }

                
            }
        }


        if (_einsatz.funktionsAssignments != null)
        {
            foreach (var funktion in _einsatz.funktionsAssignments)
            {
                if (funktion == null)
                    continue;

                _funktionZugewiesen.Add(new EinsatzPersonAssignment
                {
                    AssignmentId = funktion.funktionsId,
                    HumanId = funktion.humanId,
                    personenId = funktion.personenId,
                    HumanName = funktion.HumanName,
                    fw_funktionId = funktion.fw_funktionId,
                    FunktionTitle = funktion.FunktionTitle,
                    schichtId = funktion.schichtId,
                    schichtTitle = funktion.schichtTitle,
                    einsatzstellenId = funktion.einsatzstellenId,
                    einsatzstellenTitle = funktion.einsatzstellenTitle
                });;
            }
        }

        if (_einsatz.fahrzeugAssignments != null)
        {
            foreach (var fahrzeug in _einsatz.fahrzeugAssignments)
            {
                if (fahrzeug == null)
                    continue;

                // The Schicht title is resolved through DefaultController for each vehicle rather
                // than taken from the DTO. A null title becomes an empty string, as does a null
                // crew value.
                _fahrzeugZugewiesen.Add(new EinsatzAssignedFahrzeug
                {
                    EinsatzFwFahrzeugId = fahrzeug.EinsatzFwFahrzeugId,
                    HumanId = fahrzeug.HumanId,
                    eSchichtenId = fahrzeug.eSchichtenId,
                    eSchichtenTitle = DefaultController.loadeSchichtById(fahrzeug.eSchichtenId).schichttitle ?? string.Empty,
                    FwFahrzeugId = fahrzeug.FwFahrzeugId,
                    fw_fzgTyp = fahrzeug.fw_fzgTyp,
                    fw_fzgTypTitle = fahrzeug.fw_fzgTypTitle,
                    fw_fzgTitle = fahrzeug.fw_fzgTitle,
                    fzgBesatzung = fahrzeug.fzgBesatzung ?? string.Empty
                });
            }
        }
    }

    private async void XEDT_Funktion_Completed(object? sender, TextChangedEventArgs e)
    {
        await this.sucheFunktion(e.NewTextValue ?? string.Empty);
    }

    /// <summary>
    /// Case-insensitive substring match, done by lowering both sides inside the EF query. An empty
    /// search value matches every title, which is how member selection lists all functions. If
    /// nothing matches, the previous ItemsSource and visibility are left unchanged.
    /// </summary>
    private async Task sucheFunktion(string searchValue)
    {
        var funktions = await _context.FwFunktions.Where(a => a.FunktionTitle.ToLower().Contains(searchValue.ToLower())).AsNoTracking().ToListAsync();
        if (funktions != null && funktions.Count > 0)
        {
            this.XFCV_Funktionen.ItemsSource = funktions;
            this.XFCV_Funktionen.IsVisible = true;
        }
    }

    /// <summary>
    /// Adds or replaces the function slot for the selected FwFunktion. A null selection, which also
    /// occurs when ItemsSource is reset below, only clears _funktionAusgewaehlt.
    /// </summary>
    private async void XFCV_Funktionen_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var fwfunktion = e.CurrentSelection.FirstOrDefault() as FwFunktion;
        this._funktionAusgewaehlt = fwfunktion;

        if (fwfunktion == null)
        {
            return;
        }
        // Function id 1 hides the Einsatzstelle and Schicht containers; every other id shows them.
        if (fwfunktion.FwFunktionId == 1)
        {
            this.XCTN_eStelle.IsVisible = false;
            this.XCTN_eSchichten.IsVisible = false;
        }
        else
        {
            this.XCTN_eStelle.IsVisible = true;
            this.XCTN_eSchichten.IsVisible = true;
        }

        // Entries with the same fw_funktionId are removed before the new one is added, so choosing
        // a function twice leaves one entry. The new entry has no person, Schicht or Einsatzstelle
        // yet.
        var wasClear = this._funktionZugewiesen.RemoveAll(f => f.fw_funktionId == this._funktionAusgewaehlt.FwFunktionId);

        var x = new EinsatzPersonAssignment()
        {
            fw_funktionId = this._funktionAusgewaehlt.FwFunktionId,
            FunktionTitle = this._funktionAusgewaehlt.FunktionTitle,
            schichtId = null,
            einsatzstellenId = null,
            schichtTitle = "",
            einsatzstellenTitle = ""
        };
        
        this._funktionZugewiesen.Add(x);

        // Clearing the text and the list source ends the search; the source reset fires
        // SelectionChanged again with no selection, which returns early.
        this.XEDT_Funktion.Text = string.Empty;
        this.XFCV_Funktionen.ItemsSource = null;
    }

    /// <summary>
    /// Switches the panel into member-search mode. The function, Schicht and Einsatzstelle pickers
    /// are hidden, the vehicle container is disabled, and the member result list and the
    /// field-search toggle are shown.
    /// </summary>
    private void Button_Clicked(object? sender, EventArgs e)
    {
        this.XSTL_funkitonenAusgewaehlt.IsVisible = false;
        this.XSTK_ausgewaehlteMitglieder.IsVisible = false;
        this.XCTN_Fahrzeug.IsEnabled = false;
        this.XCTN_eFunktionen.IsVisible = false;
        this.XCTN_eSchichten.IsVisible = false;
        this.XCTN_eStelle.IsVisible = false;

        this.XFCV_Mitglieder.IsVisible = true;

        this.XALO_SuceMemberByParams.IsVisible = true;
        this.XCTN_SearchMemberByParams.IsVisible = false;
    }

    private async void XFCVtest_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // A person whose personenId is already in _personenZugewiesen is ignored, so the same
        // member cannot be picked twice.
        var mitglied = e.CurrentSelection.FirstOrDefault() as Person;

        foreach(var plist in this._personenZugewiesen)
        {
            if(plist.personenId == mitglied?.personenId)
            {
                return;
            }
        }

        if (mitglied == null)
            return;

        this._mitgliedAusgewaehlt = mitglied;
        // The chosen name is copied into the field-search editors, so the field search shows which
        // member is being edited.
        this.XEDT_Search_Vorname.Text = mitglied.vorname;
        this.XEDT_Search_Nachname.Text = mitglied.nachname;


        this.XEDU_Funktion.StartSearch();
        this.XSTL_funkitonenAusgewaehlt.IsVisible = true;
        this.XCTN_eFunktionen.IsVisible = true;

        this.XEDU_Funktion.IsEnabled = true;
        this.XFCV_Mitglieder.IsVisible = false;

        this._funktionenAusgewaehlt.Clear();
        this.XFCV_funktionenAusgewaehlt.ItemsSource = _funktionenAusgewaehlt;

        // The member goes into _mitgliederAusgewaehlt, not _personenZugewiesen, so
        // OnListCountChanged does not react here. "{Funktion}" is a literal placeholder until a
        // function is chosen.
        this._mitgliederAusgewaehlt.Add(new EinsatzPersonAssignmentListItem
        {
            HumanId = mitglied.humanresourceid,
            personenId = mitglied.personenId ?? 0,
            anzeigeText = mitglied.vorname + " " + mitglied.nachname,
            einsatzFunktitle = "{Funktion}"
        });

        // Passing an empty string lists every function, so the user can pick without typing.
        await this.sucheFunktion("");
        this.XSTK_ausgewaehlteMitglieder.IsVisible = true;


        this.XALO_SuceMemberByParams.IsVisible = false;
        this.XCTN_SearchMemberByParams.IsVisible = false;
    }

    private async void XEDT_Member_Search(object? sender, TextChangedEventArgs e)
    {
        // Runs on each text change and matches the text as a substring of either surname or first
        // name, ignoring case. An empty result leaves the previous results visible.
        var members = await _context.Persons.Where(a => 
        a.nachname.ToLower().Contains(e.NewTextValue.ToLower())
        || a.vorname.ToLower().Contains(e.NewTextValue.ToLower())
        ).AsNoTracking().ToListAsync();

        if (members != null && members.Count > 0)
        {
            this.XFCV_Mitglieder.ItemsSource = members;
            this.XFCV_Mitglieder.IsVisible = true;
        }
        
    }

    /// <summary>
    /// Closes both search panels and clears the name fields, so a later field search starts empty.
    /// </summary>
    private void XSTLo_CloseMemberSearch_Clicked(object? sender, EventArgs e)
    {
        this.XEDT_Search_Vorname.Text = string.Empty;
        this.XEDT_Search_Nachname.Text = string.Empty;

        this.XALO_SuceMemberByParams.IsVisible = false;
        this.XCTN_SearchMemberByParams.IsVisible = false;
    }

    private void XFCV_funktionenAusgewaehlt_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var function = e.CurrentSelection.FirstOrDefault() as EinsatzFunktionListItem;
        // Remove the selected function aka ONLY 1 function alower
        this._funktionenAusgewaehlt.Clear();
        // The selection is added even when it is null, which happens when the list's selection is
        // cleared.
        this._funktionenAusgewaehlt.Add(function);

        this.XSTK_ausgewaehlteMitglieder.IsVisible = true;
        // Choosing a function is the step that unlocks the vehicle container and closes the
        // function picker.
        this.XCTN_Fahrzeug.IsEnabled = true;

        this.XCTN_eFunktionen.IsVisible = false;
    }

    /// <summary>
    /// Removes the member row whose delete button was pressed; the row item is taken from the
    /// button's BindingContext. Removal is by personenId and only the first match is removed.
    /// Removing the last member disables the functions view through OnListCountChanged.
    /// </summary>
    private void XBT_MemberDel_Clicked(object? sender, EventArgs e)
    {
        if(!sender.GetType().IsAssignableFrom(typeof(Button)))
            return;

        var button = (Button)sender;
        if (button == null)
            return;

        var listItem = button.BindingContext as EinsatzPersonAssignmentListItem;

        var plist = this._personenZugewiesen.Where(pers => pers.personenId == listItem.personenId).FirstOrDefault();
        if(plist == null)
            return;
        this._personenZugewiesen.Remove(plist);
    }

    private async void XEDT_AssignmentFwFunktion_Test(object? sender, TextChangedEventArgs e)
    {
        // This is called at every keystoke
        await this.sucheFunktion(e.NewTextValue);
    }

    /// <summary>
    /// Only the field-search panel is hidden; the entered names and the member results are kept.
    /// </summary>
    private void XSTLo_CloseMemberParamSearch_Clicked(object? sender, EventArgs e)
    {
        this.XCTN_SearchMemberByParams.IsVisible = false;
        
    }

    private void XALO_SearchMemberByFields_Clicked(object? sender, EventArgs e)
    {
        this.XCTN_SearchMemberByParams.IsVisible = true;
    }

    /// <summary>
    /// Filters in memory after AsEnumerable, so every person is loaded from the database first. A
    /// person matches if a non-empty first-name field or a non-empty surname field is a
    /// case-insensitive substring of the stored name. For example, Vorname "an" with an empty
    /// Nachname returns every person whose vorname contains "an". With both fields empty, the
    /// result list is empty.
    /// </summary>
    private async void XSTLo_SearchMemberByParams_Clicked(object? sender, EventArgs e)
    {
        // Load all Personen that Match the Params
        List<Person>? persons = _context.Persons.AsNoTracking().AsEnumerable().Where(
            p => 
            (!String.IsNullOrEmpty(this.XEDT_Search_Vorname.Text) && p.vorname.ToLower().Contains(this.XEDT_Search_Vorname.Text.ToLower())) ||
            (!String.IsNullOrEmpty(this.XEDT_Search_Nachname.Text) && p.nachname.ToLower().Contains(this.XEDT_Search_Nachname.Text.ToLower()))
            ).ToList();

        // The results replace the member list source without changing its visibility.
        this.XFCV_Mitglieder.ItemsSource = persons;
        
        this.XCTN_SearchMemberByParams.IsVisible = false;
    }
}
