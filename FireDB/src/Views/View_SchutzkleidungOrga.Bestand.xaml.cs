/*
 * Backs the protective-clothing stock and catalogue screen. It wraps member summaries for display,
 * defines the row shape for the stock table, and loads stock from six per-type stores into one
 * combined list. Each reload gathers rows into a local list, then swaps them into the full list on
 * the UI thread and re-applies the filter, which fills the observable collection bound to the
 * stock grid. The catalogue uses the same pairing of a full list and a bound view. Each time the
 * view's Loaded event fires, members, manufacturers and stock load one after another, in that
 * order.
 */
using FireDB.Helpers;
using FireDB.KIAvatar;
using Microsoft.Maui.Controls;

namespace FireDB.Views;

public class MitgliedReadDtoEx
{
    public string MitgliedId { get; }
    public string Vorname { get; }
    public string Nachname { get; }
    public string Dienstgrad { get; }
    public string Abteilung { get; }

    /// <summary>
    /// Falls back to the ID only when both name parts are blank; otherwise Trim drops the gap left
    /// by a missing part, e.g. an empty Vorname with Nachname "Meier" gives "Meier" instead of "
    /// Meier".
    /// </summary>
    public string FullName =>
        string.IsNullOrWhiteSpace(Vorname) && string.IsNullOrWhiteSpace(Nachname)
            ? MitgliedId
            : $"{Vorname} {Nachname}".Trim();

    public MitgliedReadDtoEx(FireDB.Models.QuavivelMemberSummaryDto m)
    {
        MitgliedId = m.MitgliedId;
        Vorname = m.Vorname;
        Nachname = m.Nachname;
        Dienstgrad = m.Dienstgrad;
        Abteilung = m.Abteilung;
    }
}

/// <summary>
/// One row of the combined stock table, whichever of the six item types it came from.
/// </summary>
public class BestandRow
{
    public string SchutzId { get; set; } = string.Empty;
    public bool Pool { get; set; }
    public string ApiTyp { get; set; } = string.Empty;
    public string Barcode { get; set; } = string.Empty;
    public string Typ { get; set; } = string.Empty;
    public string Modell { get; set; } = string.Empty;
    public string Groesse { get; set; } = string.Empty;
    /// <summary>
    /// Display text for the Pool flag, shown in the table as "Ja" or "Nein".
    /// </summary>
    public string PoolText => Pool ? "Ja" : "Nein";
}

public partial class View_SchutzkleidungOrga : ContentView
{
    private readonly MainPage _mainPage;
    private readonly FireDB.Services.SchutzHelmStore _storeHelm;
    private readonly FireDB.Services.SchutzJackeStore _storeJacke;
    private readonly FireDB.Services.SchutzHoseStore _storeHose;
    private readonly FireDB.Services.SchutzHandschuhePAStore _storeHpa;
    private readonly FireDB.Services.SchutzHandschuheTHStore _storeHth;
    private readonly FireDB.Services.SchutzStiefelStore _storeStiefel;
    private readonly FireDB.Services.SchutzKatalogStore _storeSchutzKatalog;
    private readonly FireDB.Services.QuavivelMemberHttpStore _memberStore;
    private List<MitgliedReadDtoEx> _mitglieder = new();
    /// <summary>
    /// Unfiltered stock rows; CvBestand is bound to _bestandView, not to this list, so changes here
    /// only appear after ApplyBestandFilter runs.
    /// </summary>
    private readonly List<BestandRow> _bestandAll = new();
    private readonly System.Collections.ObjectModel.ObservableCollection<BestandRow> _bestandView = new();
    private readonly List<FireDB.Models.SchutzkleidungModels.SchutzKatalogReadDto> _katalogAll = new();
    private readonly System.Collections.ObjectModel.ObservableCollection<FireDB.Models.SchutzkleidungModels.SchutzKatalogReadDto> _katalogView = new();
    private string? _enteredBarcode, _foundApiTyp, _selApiTyp;
    private FireDB.Models.SchutzkleidungModels.SchutzkleidungReadBase? _foundItem;
    private int? _editKatalogId;
    private FireDB.Models.SchutzkleidungModels.SchutzKatalogReadDto? _editing;

    public View_SchutzkleidungOrga(MainPage mainPage,
        FireDB.Services.SchutzHelmStore storeHelm, FireDB.Services.SchutzJackeStore storeJacke, FireDB.Services.SchutzHoseStore storeHose,
        FireDB.Services.SchutzHandschuhePAStore storeHpa, FireDB.Services.SchutzHandschuheTHStore storeHth, FireDB.Services.SchutzStiefelStore storeStiefel,
        FireDB.Services.SchutzKatalogStore storeSchutzKatalog) : this()
    {
        _mainPage = mainPage;
        _storeHelm = storeHelm; _storeJacke = storeJacke; _storeHose = storeHose;
        _storeHpa = storeHpa; _storeHth = storeHth; _storeStiefel = storeStiefel;
        _storeSchutzKatalog = storeSchutzKatalog;
        // Unlike the other stores, the member store is not a constructor parameter and is resolved
        // from the service helper instead.
        _memberStore = ServiceHelper.GetRequiredService<FireDB.Services.QuavivelMemberHttpStore>();
        CvBestand.ItemsSource = _bestandView;
        CvBestand.ItemTemplate = new DataTemplate(() => new RowTemplateBuilder().LoadDataTemplate());
        CvKatalog.ItemsSource = _katalogView;
        CvKatalog.ItemTemplate = new DataTemplate(() => new DataTemplateBuilder().LoadDataTemplate());
        CvAssignMitglieder.ItemTemplate = new DataTemplate(() => new MemberNameTemplate().LoadDataTemplate());
        PkKatalogTyp.ItemsSource = DISPLAY_TYPES;
        // The catalogue loads in ContentView_Loaded; members, manufacturers and stock load here.
        Loaded += async (_, _) => { await LoadMitgliederAsync(); await LoadHerstellerAsync(); await ReloadBestandAsync(); };
    }

    /// <summary>
    /// Reads the stock of all six types and rebuilds the table; a type that fails to load is left
    /// out rather than emptying the whole list.
    /// </summary>
    private async Task ReloadBestandAsync()
    {
        var rows = new List<BestandRow>();
        async Task Add<T>(Func<Task<IEnumerable<T>>> load) where T : FireDB.Models.SchutzkleidungModels.SchutzkleidungReadBase
        {
            // Any exception from one store is swallowed here, so that type's items are simply
            // missing from the table with no message to the user.
            try { rows.AddRange((await load()).Select(x => MapRow(x))); } catch { }
        }
        await Add(_storeHelm.GetAllAsync); await Add(_storeJacke.GetAllAsync); await Add(_storeHose.GetAllAsync);
        await Add(_storeHpa.GetAllAsync); await Add(_storeHth.GetAllAsync); await Add(_storeStiefel.GetAllAsync);
        // The shared lists are only replaced on the UI thread after all six loads have finished,
        // so the bound collection never shows a half-built list.
        RunOnUi(() => { _bestandAll.Clear(); _bestandAll.AddRange(rows); ApplyBestandFilter(); });
    }
}
