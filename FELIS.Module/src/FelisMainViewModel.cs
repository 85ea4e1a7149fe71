namespace FELIS.Module;
using FELIS.Module.Models;
using FELIS.Module.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
#if WINDOWS
using WinRT.Interop;
using Windows.Storage;
using Windows.Storage.Pickers;
#endif

using FireDB.Client.Api;
using FireDB.Shared.DTOs.Platform;

using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

public partial class FelisMainViewModel : ObservableObject
{
    private readonly IFelisHostBridge _host;

    private readonly IEinsatzProvider _einsatzProvider;
    private readonly IFahrzeugProvider _fahrzeugProvider;
    private readonly FelisEinsatzStore _felisEinsatzStore;
    private readonly FelisEinsatzFahrzeugLogStore _fahrzeugLogStore;
    private readonly FelisEinsatzJournalStore _journalStore;
    private readonly FelisEinsatzFahrzeugDetailsStore _fahrzeugDetailsStore;

    private readonly VehicleTableauApiClient _vehicleTableauClient;
    private readonly IncidentSectionsApiClient _incidentSectionsApiClient;

    private readonly FelisEinsatzMapStore _mapStore;

    private bool _loadedOnce;
    private CancellationTokenSource? _autosaveCts;
    private bool _suspendAutosave;
    private bool _autosavePending;

    // -----------------------
    // Parent State (Einsatz)
    // -----------------------
    [ObservableProperty] private bool isManualJournalOverlayVisible;
    [ObservableProperty] private bool isElwOverlayVisible;
    [ObservableProperty] private bool isRueckmeldungOverlayVisible;
    [ObservableProperty] private bool isJournalOverlayVisible;
    [ObservableProperty] private bool isMapOverlayVisible;
    [ObservableProperty] private string journalStatusText = "";
    [ObservableProperty] private string statusText = "bereit.";

    public ObservableCollection<JournalEventVm> JournalEvents { get; } = new();

    public ObservableCollection<EinsatzListItemVm> Einsaetze { get; } = new();
    public ObservableCollection<FahrzeugStatusItemVm> Fahrzeuge { get; } = new();

    [ObservableProperty] private EinsatzListItemVm? einsatzSelectedItem;
    [ObservableProperty] private EinsatzFahrzeugCardVm? einsatzFahrzeugSelectedItem;
    [ObservableProperty] private int mapRefreshToken;
    [ObservableProperty] private string manualJournalText = "";

    [ObservableProperty] private string elwFuehrungsassistent = "";
    [ObservableProperty] private string elwMaschinist = "";
    [ObservableProperty] private string elwFunker = "";
    [ObservableProperty] private string elwMelder = "";
    [ObservableProperty] private string elwStandort = "";

    [ObservableProperty] private string rueckmeldungText = "";

    [ObservableProperty] private string einsatznummer = "";

    [ObservableProperty] private string einsatzschadenart = "";
    [ObservableProperty] private string einsatzstrasse = "";

    [ObservableProperty] private string einsatzleiter = "";
    [ObservableProperty] private string einsatzlage = "";
    [ObservableProperty] private string einsatzinfo = "";

    [ObservableProperty] private string einsatzort = "";

    [ObservableProperty] private string einsatzpostleitzahl = "";

    private FelisEinsatzReadDto? _currentFelis;

    // -----------------------
    // FMS overlay state
    // -----------------------
    [ObservableProperty] private bool isFmsOverlayVisible;
    [ObservableProperty] private FahrzeugStatusItemVm? selectedFahrzeug;
    [ObservableProperty] private FahrzeugStatusItemVm? fahrzeugSelectedItem;

    public string SelectedFahrzeugTitle
        => SelectedFahrzeug is null
            ? ""
            : $"{SelectedFahrzeug.FahrzeugKennung} • {SelectedFahrzeug.FahrzeugTyp}";

    public ObservableCollection<EinsatzFahrzeugCardVm> EinsatzFahrzeuge { get; } = new();

    [ObservableProperty] private bool isEinsatzFahrzeugCardOverlayVisible;
    [ObservableProperty] private EinsatzFahrzeugCardVm? selectedEinsatzFahrzeugCard;

    // Bearbeitung im Overlay
    [ObservableProperty] private string cardEditFahrzeugFuehrer = "";
    [ObservableProperty] private string cardEditStaerke = "";
    [ObservableProperty] private string cardEditPaTraeger = "";
    [ObservableProperty] private string cardEditAbschnitt = "";


    // ============================================================
    //  Map Overlay Commands
    // ============================================================
    [RelayCommand]
    private async Task OpenMapOverlayAsync()
    {
        if (string.IsNullOrWhiteSpace(Einsatznummer))
        {
            await _host.ShowToastAsync("Kein Einsatz geöffnet.");
            return;
        }

        IsMapOverlayVisible = true;
    }

    [RelayCommand]
    private void CloseMapOverlay()
    {
        IsMapOverlayVisible = false;
    }

    public string SelectedEinsatzFahrzeugCardTitle
        => SelectedEinsatzFahrzeugCard is null
            ? ""
            : $"{SelectedEinsatzFahrzeugCard.FahrzeugKennung} • {SelectedEinsatzFahrzeugCard.FahrzeugTyp} (FMS {SelectedEinsatzFahrzeugCard.FmsStatus})";

    public bool HasOpenEinsatz => !string.IsNullOrWhiteSpace(Einsatznummer);

    partial void OnEinsatznummerChanged(string value)
    {
        // HasOpenEinsatz is computed, so it needs an explicit change notification whenever
        // Einsatznummer changes.
        OnPropertyChanged(nameof(HasOpenEinsatz));

        // Wenn Einsatz geschlossen wird -> Map zu
        if (string.IsNullOrWhiteSpace(value))
            IsMapOverlayVisible = false;
    }

    partial void OnEinsatzschadenartChanged(string value) => TriggerAutosave();
    partial void OnEinsatzstrasseChanged(string value) => TriggerAutosave();
    partial void OnEinsatzleiterChanged(string value) => TriggerAutosave();
    partial void OnEinsatzlageChanged(string value) => TriggerAutosave();
    partial void OnEinsatzinfoChanged(string value) => TriggerAutosave();
    partial void OnEinsatzortChanged(string value) => TriggerAutosave();
    partial void OnEinsatzpostleitzahlChanged(string value) => TriggerAutosave();

    /// <summary>
    /// Selecting a list row opens it and immediately clears the selection. Clearing re-enters this
    /// handler with null, which returns at once. It also lets the same row be selected again to
    /// reopen it.
    /// </summary>
    partial void OnEinsatzSelectedItemChanged(EinsatzListItemVm? value)
    {
        if (value is null) return;

        // Not awaited, because partial change handlers are synchronous. OpenEinsatz catches its
        // own errors.
        _ = OpenEinsatz(value);
        EinsatzSelectedItem = null;
    }

    /// <summary>
    /// Same select-then-clear pattern as the incident list. The card overlay opens, and the list
    /// selection is reset so the same card can be tapped again.
    /// </summary>
    partial void OnEinsatzFahrzeugSelectedItemChanged(EinsatzFahrzeugCardVm? value)
    {
        if (value is null) return;

        OpenEinsatzFahrzeugCard(value);
        EinsatzFahrzeugSelectedItem = null;
    }

    /// <summary>
    /// Same select-then-clear pattern. The chosen vehicle is copied into SelectedFahrzeug, which
    /// stays set while the FMS overlay is open.
    /// </summary>
    partial void OnFahrzeugSelectedItemChanged(FahrzeugStatusItemVm? value)
    {
        if (value is null) return;

        SelectedFahrzeug = value;
        OnPropertyChanged(nameof(SelectedFahrzeugTitle));
        IsFmsOverlayVisible = true;
        FahrzeugSelectedItem = null;
    }

    // =========================
    // Journal Load Guard
    // =========================

    private readonly SemaphoreSlim _journalLoadGate = new(1, 1);

    private List<FelisEinsatzMapStore.TaktikzeichenCatalogItem> _taktikCatalog = new();
    private DateTime _taktikCatalogLoadedUtc = DateTime.MinValue;

    public FelisMainViewModel(IServiceProvider sp)
    {
        // The bridge is mandatory and fails construction if it is missing. The other services are
        // cast without a check, so a missing registration leaves them null, which the later null
        // guards cover.
        _host = (IFelisHostBridge)sp.GetService(typeof(IFelisHostBridge))!
            ?? throw new InvalidOperationException("IFelisHostBridge ist nicht registriert (FireDBFelisBridge).");

        _einsatzProvider = (IEinsatzProvider)sp.GetService(typeof(IEinsatzProvider))!;
        _fahrzeugProvider = (IFahrzeugProvider)sp.GetService(typeof(IFahrzeugProvider))!;
        _felisEinsatzStore = (FelisEinsatzStore)sp.GetService(typeof(FelisEinsatzStore))!;
        _fahrzeugLogStore = (FelisEinsatzFahrzeugLogStore)sp.GetService(typeof(FelisEinsatzFahrzeugLogStore))!;
        _journalStore = (FelisEinsatzJournalStore)sp.GetService(typeof(FelisEinsatzJournalStore))!;
        _fahrzeugDetailsStore = (FelisEinsatzFahrzeugDetailsStore)sp.GetService(typeof(FelisEinsatzFahrzeugDetailsStore))!;

        _vehicleTableauClient =
            (VehicleTableauApiClient)sp.GetService(typeof(VehicleTableauApiClient))!;

        _incidentSectionsApiClient =
            (IncidentSectionsApiClient)sp.GetService(typeof(IncidentSectionsApiClient))!;

        _mapStore = (FelisEinsatzMapStore)sp.GetService(typeof(FelisEinsatzMapStore))!;



    }

    /// <summary>
    /// Runs only on the first call. The flag is set before awaiting, so concurrent callers do not
    /// load twice, even if the first load fails.
    /// </summary>
    public async Task EnsureLoadedAsync()
    {
        if (_loadedOnce) return;
        _loadedOnce = true;

        await ReloadAsync();
        await ReloadFahrzeugeAsync();
    }

    [RelayCommand]
    private async Task Reload()
    {
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        if (_einsatzProvider is null)
        {
            StatusText = "Kein IEinsatzProvider registriert.";
            return;
        }

        try
        {
            StatusText = "Lade Einsätze…";

            var list = await _einsatzProvider.GetEinsaetzeAsync();

            Einsaetze.Clear();
            int i = 0;
            // Newest first. Incidents without a start date sort last, as DateTime.MinValue. The
            // index i is the row's position in that order.
            foreach (var dto in list.OrderByDescending(x => x.Einsatzstartdatum ?? DateTime.MinValue))
            {
                Einsaetze.Add(new EinsatzListItemVm(dto, i));
                i++;
            }

            await ApplyPersistedFlagsToListAsync();

            StatusText = $"{Einsaetze.Count} Einsätze.";
        }
        catch (Exception ex)
        {
            StatusText = "Fehler beim Laden (Einsätze).";
            await _host.ShowToastAsync(ex.Message);
        }
    }

    /// <summary>
    /// Trims the input and compares it ignoring case. The row values themselves are not trimmed.
    /// </summary>
    private EinsatzListItemVm? FindEinsatzRowVm(string einsatznummer)
    {
        if (string.IsNullOrWhiteSpace(einsatznummer)) return null;

        string key = einsatznummer.Trim();

        // Case-insensitive robust
        return Einsaetze.FirstOrDefault(x =>
            string.Equals(x.Einsatznummer, key, StringComparison.OrdinalIgnoreCase));
    }

    [RelayCommand]
    private async Task OpenEinsatz(EinsatzListItemVm? item)
    {
        if (item is null) return;

        // Noch ausstehende Änderungen des bisherigen Einsatzes sofort speichern
        if (_autosavePending)
        {
            _autosavePending = false;
            _autosaveCts?.Cancel();
            await SaveFelisLeftAsync();
        }
        _currentFelis = null;

        // ✅ Map immer zuerst schließen (sonst sieht es klemmend aus)
        IsMapOverlayVisible = false;

        // These first values come from the list row so the header shows something immediately.
        // They are replaced below by the stored FELIS record if GetOrCreateAsync succeeds.
        Einsatznummer = item.Einsatznummer ?? "";
        Einsatzschadenart = item.Einsatzschadenart ?? "";
        Einsatzstrasse = item.Einsatzstrasse ?? "";
        Einsatzpostleitzahl = item.Einsatzpostleitzahl ?? "";
        Einsatzort = item.Einsatzort ?? "";

        // ✅ FELIS-Links IMMER leeren, auch wenn API später evtl. nichts liefert / Fehler wirft
        Einsatzleiter = "";
        Einsatzlage = "";
        Einsatzinfo = "";

        EinsatzFahrzeuge.Clear();
        await MainThread.InvokeOnMainThreadAsync(() => JournalEvents.Clear());
        JournalStatusText = "";

        if (string.IsNullOrWhiteSpace(Einsatznummer))
        {
            StatusText = "Einsatznummer fehlt.";
            return;
        }

        if (_felisEinsatzStore is null)
        {
            StatusText = "FelisEinsatzStore nicht registriert.";
            return;
        }

        // Wichtig: Auto-save darf während des Ladens nicht triggern
        _autosaveCts?.Cancel();
        _autosaveCts?.Dispose();
        _autosaveCts = null;
        // Every field assignment below fires an On...Changed hook. This flag makes TriggerAutosave
        // return early until the finally block resets it, even on failure.
        _suspendAutosave = true;
        try
        {
            // Creates the FELIS record from the list row's data if none exists yet for this
            // number. Otherwise it returns the stored one, whose edited values then take
            // precedence over the list row.
            var felis = await _felisEinsatzStore.GetOrCreateAsync(new FelisEinsatzGetOrCreateDto
            {
                einsatznummer = Einsatznummer,
                einsatzschadenart = item.Einsatzschadenart,
                einsatzstrasse = item.Einsatzstrasse,
                einsatzpostleitzahl = item.Einsatzpostleitzahl,
                einsatzort = item.Einsatzort
            });

            _currentFelis = felis;

            Einsatzschadenart = felis.felis_einsatzschadenart ?? "";
            Einsatzstrasse = felis.felis_einsatzstrasse ?? "";
            Einsatzleiter = felis.einsatzleiter ?? "";
            Einsatzlage = felis.einsatzlage ?? "";
            Einsatzinfo = felis.einsatzinfo ?? "";
            Einsatzort = felis.einsatzort ?? "";
            Einsatzpostleitzahl = felis.einsatzpostleitzahl ?? "";

            // Persisted flags in die Liste reflektieren (robust über Nummer)
            var selectedRow = FindEinsatzRowVm(Einsatznummer);
            if (selectedRow is not null)
            {
                selectedRow.SetActionA(felis.ActionAStarted);
                selectedRow.SetActionB(felis.ActionBStatus4Seen);
                selectedRow.SetActionC(felis.ActionCCompleted);
            }

            // Order matters. The bound cards are loaded first. The vehicle list statuses are then
            // derived from the log for this incident, which is what
            // ApplyBoundVehicleStatusesToVehicleListAsync reads.
            await TryLoadBoundVehiclesForCurrentEinsatzAsync();
            await TryLoadJournalAsync();

            // ✅ neu: Statusanzeige in der Fahrzeugliste aus dem Log herleiten
            await ApplyBoundVehicleStatusesToVehicleListAsync();

            StatusText = "FELIS geladen: " + Einsatznummer;
        }
        catch (Exception ex)
        {
            StatusText = ex.ToString();
            await _host.ShowToastAsync(ex.Message);
        }
        finally
        {
            _suspendAutosave = false;
        }

        // ✅ Map-Refresh IMMER, auch wenn oben ein Fehler passiert ist
        // (sonst bleibt alte Karte stehen)
        MapRefreshToken++;
    }

    /// <summary>
    /// Loads the A, B and C flags for all listed incidents in one call. Keys are trimmed and
    /// deduplicated ignoring case. Rows without a number or without a match keep their current
    /// flags.
    /// </summary>
    private async Task ApplyPersistedFlagsToListAsync()
    {
        if (_felisEinsatzStore is null) return;
        if (Einsaetze.Count == 0) return;

        try
        {
            // Visible Einsätze bulk laden (ohne Detailloads)
            var keys = Einsaetze
                .Select(x => x.Einsatznummer ?? "")
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (keys.Count == 0) return;

            var flagsList = await _felisEinsatzStore.GetFlagsBulkAsync(keys);

            // Dictionary für schnellen Lookup
            var map = flagsList
                .Where(x => !string.IsNullOrWhiteSpace(x.einsatznummer))
                .ToDictionary(
                    x => x.einsatznummer.Trim(),
                    x => x,
                    StringComparer.OrdinalIgnoreCase);

            foreach (var row in Einsaetze)
            {
                string key = (row.Einsatznummer ?? "").Trim();
                if (key.Length == 0) continue;

                if (map.TryGetValue(key, out var flags))
                {
                    row.SetActionA(flags.action_a_started);
                    row.SetActionB(flags.action_b_status4_seen);
                    row.SetActionC(flags.action_c_completed);
                }
            }
        }
        catch (Exception ex)
        {
            // optional: nicht stören – nur anzeigen
            await _host.ShowToastAsync("Flags laden: " + ex.Message);
        }
    }

    /// <summary>
    /// An entry counts as feedback if kind is "rueckmeldung", or if the trimmed message starts with
    /// the flag or with "RÜCKMELDUNG". All comparisons ignore case. Null or blank inputs never
    /// match.
    /// </summary>
    private static bool IsRueckmeldungEntry(string? kind, string? message)
    {
        if (!string.IsNullOrWhiteSpace(kind))
        {
            var k = kind.Trim();
            if (k.Equals("rueckmeldung", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        if (!string.IsNullOrWhiteSpace(message))
        {
            var m = message.Trim();

            // Du schreibst sie selbst mit leading "🚩 "
            if (m.StartsWith("🚩", StringComparison.OrdinalIgnoreCase)) return true;

            // aus deinem Journal-Text
            if (m.StartsWith("RÜCKMELDUNG", StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    /// <summary>
    /// The gate serializes loads that may overlap: after saves, status changes, autosave and
    /// opening an incident. This stops two loads from interleaving Clear and Add on JournalEvents.
    /// </summary>
    private async Task TryLoadJournalAsync()
    {
        if (_journalStore is null) return;
        if (string.IsNullOrWhiteSpace(Einsatznummer)) return;

        // 🔒 nur ein Journal-Load gleichzeitig
        await _journalLoadGate.WaitAsync();
        try
        {
            JournalStatusText = "Journal lädt…";

            // The number is captured before awaiting, so the request is made for the incident that
            // was open when the load started.
            var einsatzCopy = Einsatznummer;

            // 1) API lesen (Background)
            var events = await _journalStore.GetJournalAsync(einsatzCopy);

            // 2) ObservableCollection nur auf MainThread “atomar” aufbauen
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                JournalEvents.Clear();

                foreach (var e in events.OrderBy(x => x.event_utc))
                {
                    var kind = e.kind ?? "";
                    var msg = e.message ?? "";

                    // Rückmeldung sichtbar machen: Backend-kind priorisieren,
                    // Fallback per Text-Erkennung. Beim Fallback verwenden wir eine
                    // visuelle Markierung (Fahne), aber behalten kind="rueckmeldung",
                    // damit das UI sie erkennen kann.
                    if (IsRueckmeldungEntry(kind, msg))
                    {
                        kind = "rueckmeldung";
                        if (!msg.TrimStart().StartsWith("🚩"))
                            msg = "🚩 " + msg;
                    }

                    JournalEvents.Add(new JournalEventVm
                    {
                        EventUtc = e.event_utc,
                        Message = msg,
                        Kind = kind
                    });
                }
            });

            JournalStatusText = $"{JournalEvents.Count} Einträge.";
        }
        catch
        {
            JournalStatusText = "Journal nicht verfügbar.";
        }
        finally
        {
            _journalLoadGate.Release();
        }
    }

    /// <summary>
    /// Rebuilds the cards from the log store. A null result leaves the existing cards untouched.
    /// Any error is swallowed, so OpenEinsatz continues with the journal.
    /// </summary>
    private async Task TryLoadBoundVehiclesForCurrentEinsatzAsync()
    {
        if (_fahrzeugLogStore is null) return;
        if (string.IsNullOrWhiteSpace(Einsatznummer)) return;

        try
        {
            var bound = await _fahrzeugLogStore.GetBoundVehiclesAsync(Einsatznummer);

            if (bound is null) return;

            var sectionNameByVehicle = await LoadSectionNameByVehicleAsync(Einsatznummer);

            EinsatzFahrzeuge.Clear();
            foreach (var dto in bound.OrderBy(x => x.fahrzeug_kennung))
            {
                EinsatzFahrzeuge.Add(new EinsatzFahrzeugCardVm
                {
                    Einsatznummer = Einsatznummer,
                    FahrzeugId = dto.fahrzeug_id,
                    FahrzeugKennung = dto.fahrzeug_kennung,
                    FahrzeugTyp = dto.fahrzeug_typ,
                    FmsStatus = dto.fms_status,
                    BoundAtUtc = dto.bound_at_utc,
                    FahrzeugFuehrer = dto.fahrzeugfuehrer ?? string.Empty,
                    Staerke = dto.staerke,
                    Fuehrungskraefte = dto.fuehrungskraefte,
                    MannschaftStaerke = dto.mannschaft_staerke,
                    PaTraeger = dto.pa_traeger,
                    Abschnitt = sectionNameByVehicle.TryGetValue(dto.fahrzeug_id, out var sectionName) ? sectionName : string.Empty
                });
            }

            await ApplyCurrentTableauStatusesToVehicleListAsync();
        }
        catch
        {
            // bewusst “silent”, damit Save/Open nicht abstürzt
        }
    }

    /// <summary>
    /// Builds a map from vehicle id to section name, ignoring case. A vehicle listed in several
    /// sections takes the first section in board order. Errors, a missing client and an empty
    /// number all give an empty map, so cards then show no section.
    /// </summary>
    private async Task<Dictionary<string, string>> LoadSectionNameByVehicleAsync(string einsatznummer)
    {
        if (_incidentSectionsApiClient is null || string.IsNullOrWhiteSpace(einsatznummer))
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var board =
                await _incidentSectionsApiClient.GetByEinsatznummerAsync(einsatznummer);

            if (board is null)
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            return board.Sections
                .SelectMany(section =>
                    section.Vehicles
                        .Select(vehicle => new
                        {
                            vehicle.VehicleId,
                            SectionName = section.Name
                        })
                )
                .Where(x => !string.IsNullOrWhiteSpace(x.VehicleId))
                .GroupBy(x => x.VehicleId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    x => x.Key,
                    x => x.First().SectionName ?? string.Empty,
                    StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    [RelayCommand]
    private async Task OpenJournalOverlayAsync()
    {
        if (string.IsNullOrWhiteSpace(Einsatznummer))
        {
            await _host.ShowToastAsync("Kein Einsatz geöffnet.");
            return;
        }

        // Journal lazy nachladen falls leer/alt
        if (JournalEvents.Count == 0)
            await TryLoadJournalAsync();

        IsJournalOverlayVisible = true;
    }

    [RelayCommand]
    private void CloseJournalOverlay()
    {
        IsJournalOverlayVisible = false;
    }

    [RelayCommand]
    private void OpenManualJournalOverlay()
    {
        ManualJournalText = "";
        IsManualJournalOverlayVisible = true;
    }

    [RelayCommand]
    private void CloseManualJournalOverlay()
    {
        IsManualJournalOverlayVisible = false;
    }

    [RelayCommand]
    private async Task SaveManualJournalEntryAsync()
    {
        if (_journalStore is null) return;
        if (string.IsNullOrWhiteSpace(Einsatznummer)) return;

        var text = (ManualJournalText ?? "").Trim();
        if (text.Length == 0) return;

        try
        {
            await _journalStore.AddManualNoteAsync(Einsatznummer, text);

            // Overlay schließen
            IsManualJournalOverlayVisible = false;
            ManualJournalText = "";

            // Journal neu laden
            await TryLoadJournalAsync();
        }
        catch (Exception ex)
        {
            await _host.ShowToastAsync(ex.Message);
        }
    }

    /// <summary>
    /// The overlay always opens with empty fields. Each crew entry is a new journal record, not an
    /// edit of the last one.
    /// </summary>
    [RelayCommand]
    private void OpenElwOverlay()
    {
        ElwFuehrungsassistent = "";
        ElwMaschinist = "";
        ElwFunker = "";
        ElwMelder = "";
        ElwStandort = "";
        IsElwOverlayVisible = true;
    }

    [RelayCommand]
    private void CloseElwOverlay()
    {
        IsElwOverlayVisible = false;
    }

    [RelayCommand]
    private async Task SaveElwAsync()
    {
        if (_journalStore is null) return;
        if (string.IsNullOrWhiteSpace(Einsatznummer)) return;

        var fa = (ElwFuehrungsassistent ?? "").Trim();
        var ms = (ElwMaschinist ?? "").Trim();

        // Führungsassistent and Maschinist are required. Funker, Melder and Standort may be empty
        // strings.
        if (fa.Length == 0)
        {
            await _host.ShowToastAsync("ELW Führungsassistent fehlt.");
            return;
        }
        if (ms.Length == 0)
        {
            await _host.ShowToastAsync("ELW Maschinist fehlt.");
            return;
        }

        var funker = (ElwFunker ?? "").Trim();
        var melder = (ElwMelder ?? "").Trim();
        var standort = (ElwStandort ?? "").Trim();

        try
        {
            await _journalStore.AddElwAsync(Einsatznummer, new FelisJournalElwCreateDto
            {
                elw_fuehrungsassistent = fa,
                elw_maschinist = ms,
                funker = funker,
                melder = melder,
                standort_elw = standort
            });

            IsElwOverlayVisible = false;

            await TryLoadJournalAsync();
        }
        catch (Exception ex)
        {
            await _host.ShowToastAsync(ex.Message);
        }
    }

    [RelayCommand]
    private void OpenRueckmeldungOverlay()
    {
        RueckmeldungText = "";
        IsRueckmeldungOverlayVisible = true;
    }

    [RelayCommand]
    private void CloseRueckmeldungOverlay()
    {
        IsRueckmeldungOverlayVisible = false;
    }

    [RelayCommand]
    private async Task SaveRueckmeldungAsync()
    {
        if (_journalStore is null) return;
        if (string.IsNullOrWhiteSpace(Einsatznummer)) return;

        var txt = (RueckmeldungText ?? "").Trim();
        if (txt.Length == 0)
        {
            await _host.ShowToastAsync("Rückmeldung ist leer.");
            return;
        }

        try
        {
            // Server schreibt Journal-Event im Journal-Endpoint
            await _journalStore.AddRueckmeldungAsync(Einsatznummer, txt);

            IsRueckmeldungOverlayVisible = false;
            RueckmeldungText = "";

            // Journal neu laden (damit Markierung/Liste sofort stimmt)
            await TryLoadJournalAsync();
        }
        catch (Exception ex)
        {
            await _host.ShowToastAsync(ex.Message);
        }
    }

    [RelayCommand]
    private async Task SaveFelisLeftAsync()
    {
        if (_felisEinsatzStore is null) return;
        if (string.IsNullOrWhiteSpace(Einsatznummer)) return;

        try
        {
            var updated = await _felisEinsatzStore.UpdateAsync(Einsatznummer, new FelisEinsatzUpdateDto
            {
                felis_einsatzschadenart = Einsatzschadenart,
                felis_einsatzstrasse = Einsatzstrasse,
                einsatzleiter = Einsatzleiter,
                einsatzlage = Einsatzlage,
                einsatzinfo = Einsatzinfo,
                einsatzort = Einsatzort,
                einsatzpostleitzahl = Einsatzpostleitzahl
            });

            _currentFelis = updated;

            await TryLoadJournalAsync();
            StatusText = "Gespeichert: " + Einsatznummer;
        }
        catch (Exception ex)
        {
            await _host.ShowToastAsync("Save: " + ex.Message);
        }
    }

    [RelayCommand]
    private async Task ReloadFahrzeuge()
    {
        await ReloadFahrzeugeAsync();
    }

    private async Task ReloadFahrzeugeAsync()
    {
        if (_fahrzeugProvider is null)
        {
            await _host.ShowToastAsync("Kein IFahrzeugProvider registriert.");
            return;
        }

        try
        {
            var list = await _fahrzeugProvider.GetFahrzeugeAsync();

            Fahrzeuge.Clear();
            foreach (var dto in list.Where(x => x.FahrzeugAktiv).OrderBy(x => x.FahrzeugKennung))
                Fahrzeuge.Add(new FahrzeugStatusItemVm(dto));

            // The tableau is applied first and the incident binding second, so for bound vehicles
            // the incident status is what remains visible.
            await ApplyCurrentTableauStatusesToVehicleListAsync();
            await ApplyBoundVehicleStatusesToVehicleListAsync();
        }
        catch (Exception ex)
        {
            await _host.ShowToastAsync("Fahrzeuge: " + ex.Message);
        }
    }

    /// <summary>
    /// Applies fleet-wide status to the vehicle list. The lookup is keyed by VehicleId, ignoring
    /// case. If there are duplicates, the row with the newest UpdatedAt wins. Vehicles without a
    /// tableau row keep their current state.
    /// </summary>
    private async Task ApplyCurrentTableauStatusesToVehicleListAsync()
    {
        if (_vehicleTableauClient is null)
            return;

        if (Fahrzeuge.Count == 0)
            return;

        try
        {
            var tableauRows = await _vehicleTableauClient.GetAllAsync(new VehicleTableauQueryDto());

            if (tableauRows.Count == 0)
                return;

            var tableauByVehicleId = tableauRows
                .Where(x => !string.IsNullOrWhiteSpace(x.VehicleId))
                .GroupBy(x => x.VehicleId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    x => x.Key,
                    x => x
                        .OrderByDescending(v => v.UpdatedAt)
                        .First(),
                    StringComparer.OrdinalIgnoreCase);

            foreach (var vehicle in Fahrzeuge)
            {
                if (tableauByVehicleId.TryGetValue(vehicle.FahrzeugId, out var tableau))
                {
                    vehicle.ApplyTableau(tableau);
                }
            }
        }
        catch
        {
            // bewusst still - Screen soll nicht wegen Flottenstatus scheitern
        }
    }

    private static int MapTableauStatusToFms(string? statusCode)
    {
        return (statusCode ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "alarm" => 3,
            "auf_anfahrt" => 3,
            "einsatzstelle_erreicht" => 4,
            "rueckfahrt" => 1,
            "ausser_dienst" => 6,
            "nicht_einsatzbereit" => 6,
            "ruhe" => 2,
            "uebungsdienst" => 2,
            "einsatzbereit" => 2,
            _ => 2
        };
    }

    /// <summary>
    /// Marks list vehicles that are bound to the open incident. If the log holds several entries
    /// per vehicle id, the one with the latest bound_at_utc wins. A null time sorts as earliest.
    /// Only statuses from 1 to 9 are applied.
    /// </summary>
    private async Task ApplyBoundVehicleStatusesToVehicleListAsync()
    {
        if (_fahrzeugLogStore is null) return;
        if (string.IsNullOrWhiteSpace(Einsatznummer)) return;
        if (Fahrzeuge.Count == 0) return;

        try
        {
            // Queried again rather than taken from EinsatzFahrzeuge, because this also runs from
            // ReloadFahrzeugeAsync when the cards may not have been loaded.
            var bound = await _fahrzeugLogStore.GetBoundVehiclesAsync(Einsatznummer);
            if (bound is null || bound.Count == 0) return;

            var byVehicleId = bound
                .Where(x => !string.IsNullOrWhiteSpace(x.fahrzeug_id))
                .GroupBy(x => x.fahrzeug_id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    x => x.Key,
                    x => x
                        .OrderByDescending(v => v.bound_at_utc ?? DateTimeOffset.MinValue)
                        .First().fms_status,
                    StringComparer.OrdinalIgnoreCase);

            foreach (var f in Fahrzeuge)
            {
                if (byVehicleId.TryGetValue(f.FahrzeugId, out var status) &&
                    status >= 1 && status <= 9)
                {
                    f.ApplyBoundIncident(Einsatznummer!, status);
                }
            }
        }
        catch
        {
            // bewusst still - Screen soll nicht wegen Flottenstatus scheitern
        }
    }

    [RelayCommand]
    private void CloseFmsOverlay()
    {
        IsFmsOverlayVisible = false;
        SelectedFahrzeug = null;
        OnPropertyChanged(nameof(SelectedFahrzeugTitle));
    }

    /// <summary>
    /// Digit buttons pass the status as a string. Anything that is not an integer from 1 to 9 is
    /// ignored.
    /// </summary>
    [RelayCommand]
    private void SetFmsDigit(string? digit)
    {
        if (SelectedFahrzeug is null) return;
        if (!int.TryParse(digit, out var v)) return;
        if (v < 1 || v > 9) return;

        // ✅ FMS-Validierung (Frontend)
        // Aus Status 4 ist nur Status 1 zulässig, aus Status 3-9 ist ein Sprung
        // auf 2 unzulässig.
        if (SelectedFahrzeug.FmsStatus == 4 && v != 1 && v != 4)
        {
            _host.ShowToastAsync("Aus Status 4 ist nur Status 1 zulässig.");
            return;
        }

        if (SelectedFahrzeug.FmsStatus >= 3 && v == 2)
        {
            _host.ShowToastAsync("Status 2 ist erst nach Status 1 zulässig.");
            return;
        }

        // The local tile is updated before the incident binding and logging run. The overlay then
        // closes without waiting for them.
        SelectedFahrzeug.SetFmsStatus(v);
        HandleFmsStatusChangedAsync(SelectedFahrzeug, v);

        IsFmsOverlayVisible = false;
        SelectedFahrzeug = null;
        OnPropertyChanged(nameof(SelectedFahrzeugTitle));
    }

    /// <summary>
    /// Status 1 or 2 releases a bound vehicle: a status_change event is logged and its card is
    /// removed. A vehicle that is not bound is ignored. Status 3 or higher binds it. The first
    /// time, a bound_to_einsatz event is logged. In every case a status_change event follows.
    /// Incident row flags are raised too: A from 3, B from 4.
    /// </summary>
    private async Task HandleFmsStatusChangedAsync(FahrzeugStatusItemVm fahrzeug, int newStatus)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(Einsatznummer))
                return;

                    // Cards are matched by FahrzeugId with ordinal, case-sensitive equality. The
                    // lookup tables elsewhere compare ids case-insensitively.
                    var existing = EinsatzFahrzeuge.FirstOrDefault(x => x.FahrzeugId == fahrzeug.FahrzeugId);

            switch (newStatus)
            {
                case 1:
                case 2:
                    {
                        if (existing is not null)
                        {
                            // The status is written before removal, so the logged event and the
                            // card agree on the final status.
                            existing.FmsStatus = newStatus;
                            await TryLogEventAsync(new FelisEinsatzFahrzeugEventCreateDto
                            {
                                Einsatznummer = Einsatznummer!,
                                FahrzeugId = fahrzeug.FahrzeugId,
                                FahrzeugKennung = fahrzeug.FahrzeugKennung,
                                FahrzeugTyp = fahrzeug.FahrzeugTyp,
                                FmsStatus = newStatus,
                                EventUtc = DateTimeOffset.UtcNow,
                                EventType = "status_change",
                                MetaJson = null
                            });

                            EinsatzFahrzeuge.Remove(existing);

                            await TryLoadJournalAsync();
                        }
                        break;
                    }

                case >= 3:
                    {
                        var einsatzRow = FindEinsatzRowVm(Einsatznummer!);
                        if (einsatzRow is not null)
                        {
                            // Flags are only ever set to true here, never cleared. A later status
                            // 1 does not reset them.
                            if (!einsatzRow.ActionA)
                                einsatzRow.SetActionA(true);

                            if (newStatus >= 4 && !einsatzRow.ActionB)
                                einsatzRow.SetActionB(true);
                        }

                        if (existing is null)
                        {
                            var kennung = fahrzeug.FahrzeugKennung;
                            var typ = fahrzeug.FahrzeugTyp;

                            var card = new EinsatzFahrzeugCardVm
                            {
                                Einsatznummer = Einsatznummer!,
                                FahrzeugId = fahrzeug.FahrzeugId,
                                FahrzeugKennung = kennung,
                                FahrzeugTyp = typ,
                                FmsStatus = newStatus,
                                BoundAtUtc = DateTimeOffset.UtcNow
                            };

                            EinsatzFahrzeuge.Add(card);

                            await TryLogEventAsync(new FelisEinsatzFahrzeugEventCreateDto
                            {
                                Einsatznummer = Einsatznummer!,
                                FahrzeugId = fahrzeug.FahrzeugId,
                                FahrzeugKennung = kennung,
                                FahrzeugTyp = typ,
                                FmsStatus = newStatus,
                                EventUtc = card.BoundAtUtc ?? DateTimeOffset.UtcNow,
                                EventType = "bound_to_einsatz",
                                MetaJson = null
                            });
                        }
                        else
                        {
                            existing.FmsStatus = newStatus;
                        }

                        await TryLogEventAsync(new FelisEinsatzFahrzeugEventCreateDto
                        {
                            Einsatznummer = Einsatznummer!,
                            FahrzeugId = fahrzeug.FahrzeugId,
                            FahrzeugKennung = fahrzeug.FahrzeugKennung,
                            FahrzeugTyp = fahrzeug.FahrzeugTyp,
                            FmsStatus = newStatus,
                            EventUtc = DateTimeOffset.UtcNow,
                            EventType = "status_change",
                            MetaJson = null
                        });

                        await TryLoadJournalAsync();
                        break;
                    }
            }
        }
        catch (Exception ex)
        {
            await _host.ShowToastAsync("FMS-Log: " + ex.Message);
        }
    }

    /// <summary>
    /// Log failures are swallowed, so a status change still updates the UI when the log store is
    /// unreachable. In that case the server-side binding may not match the cards shown.
    /// </summary>
    private async Task TryLogEventAsync(FelisEinsatzFahrzeugEventCreateDto dto)
    {
        if (_fahrzeugLogStore is null) return;

        try
        {
            await _fahrzeugLogStore.AddEventAsync(dto);
        }
        catch
        {
            // bewusst nicht blockieren: UI bleibt nutzbar
        }
    }

    [RelayCommand]
    private void OpenEinsatzFahrzeugCard(EinsatzFahrzeugCardVm? card)
    {
        if (card is null) return;

        SelectedEinsatzFahrzeugCard = card;
        OnPropertyChanged(nameof(SelectedEinsatzFahrzeugCardTitle));

        CardEditFahrzeugFuehrer = card.FahrzeugFuehrer ?? "";
        // The numbers are shown as text for editing and parsed back on save.
        CardEditStaerke = card.Staerke.ToString();
        CardEditPaTraeger = card.PaTraeger.ToString();
        CardEditAbschnitt = card.Abschnitt ?? "";

        IsEinsatzFahrzeugCardOverlayVisible = true;
    }

    [RelayCommand]
    private async Task SaveEinsatzFahrzeugCardDetailsAsync()
    {
        if (SelectedEinsatzFahrzeugCard is null) return;
        if (string.IsNullOrWhiteSpace(Einsatznummer)) return;

        // An empty field is accepted and saved as 0. Non-numeric text aborts the save before the
        // card changes. Negative numbers are clamped to 0 below.
        int staerke = 0;
        // Wir lassen auch leeres Feld zu (bleibt 0), aber wenn kaputt -> Fehler
        if (!string.IsNullOrWhiteSpace(CardEditStaerke) && !int.TryParse(CardEditStaerke.Trim(), out staerke))
        {
            await _host.ShowToastAsync("Stärke ist keine Zahl.");
            return;
        }

        int pa = 0;
        if (!string.IsNullOrWhiteSpace(CardEditPaTraeger) && !int.TryParse(CardEditPaTraeger.Trim(), out pa))
        {
            await _host.ShowToastAsync("PA-Träger ist keine Zahl.");
            return;
        }

        // The card is updated before the store call. If the upsert fails, the card keeps the new
        // values and the overlay stays open.
        SelectedEinsatzFahrzeugCard.FahrzeugFuehrer = (CardEditFahrzeugFuehrer ?? "").Trim();
        SelectedEinsatzFahrzeugCard.Staerke = Math.Max(0, staerke);
        SelectedEinsatzFahrzeugCard.PaTraeger = Math.Max(0, pa);
        SelectedEinsatzFahrzeugCard.Abschnitt = (CardEditAbschnitt ?? "").Trim();

        // With no details store registered, the edits stay on the card only and the overlay
        // closes.
        if (_fahrzeugDetailsStore is not null)
        {
            try
            {
                await _fahrzeugDetailsStore.UpsertAsync(new FelisEinsatzFahrzeugDetailsUpsertDto
                {
                    einsatznummer = Einsatznummer,
                    fahrzeug_id = SelectedEinsatzFahrzeugCard.FahrzeugId,
                    fahrzeug_kennung = SelectedEinsatzFahrzeugCard.FahrzeugKennung,
                    fahrzeug_typ = SelectedEinsatzFahrzeugCard.FahrzeugTyp,

                    fahrzeugfuehrer = SelectedEinsatzFahrzeugCard.FahrzeugFuehrer,
                    staerke = SelectedEinsatzFahrzeugCard.Staerke,
                    pa_traeger = SelectedEinsatzFahrzeugCard.PaTraeger,
                    abschnitt = SelectedEinsatzFahrzeugCard.Abschnitt
                });

                // Journal-Sichtbarmachung – gleiche Idee wie bei Status:
                // man weiß später: „wann wurde es gesetzt + von wem“ über das Journal
                if (_journalStore is not null)
                {
                    var msg =
                        $"Fahrzeug {SelectedEinsatzFahrzeugCard.FahrzeugKennung}: " +
                        $"Fahrzeugführer={SelectedEinsatzFahrzeugCard.FahrzeugFuehrer}, " +
                        $"Stärke={SelectedEinsatzFahrzeugCard.Staerke}, " +
                        $"PA={SelectedEinsatzFahrzeugCard.PaTraeger}, " +
                        $"Einsatzabschnitt={SelectedEinsatzFahrzeugCard.Abschnitt}";

                    await _journalStore.AddManualNoteAsync(Einsatznummer, msg);

                    await TryLoadJournalAsync();
                }
            }
            catch (Exception ex)
            {
                await _host.ShowToastAsync("Speichern fehlgeschlagen: " + ex.Message);
                return;
            }
        }

        CloseEinsatzFahrzeugCardOverlay();
    }

    [RelayCommand]
    private void CloseEinsatzFahrzeugCardOverlay()
    {
        IsEinsatzFahrzeugCardOverlayVisible = false;
        SelectedEinsatzFahrzeugCard = null;
        OnPropertyChanged(nameof(SelectedEinsatzFahrzeugCardTitle));
    }

    /// <summary>
    /// This runs from every partial On...Changed hook of the edited fields. The guards keep
    /// programmatic assignments from starting a PUT. Such assignments include the field setting in
    /// OpenEinsatz (_suspendAutosave) and the state before a base record exists (_currentFelis).
    /// </summary>
    private void TriggerAutosave()
    {
        if (_suspendAutosave) return;
        if (_felisEinsatzStore is null) return;
        if (string.IsNullOrWhiteSpace(Einsatznummer)) return;
        if (_currentFelis is null) return; // ohne Basisdatensatz kein PUT sinnvoll

        // Cancel before Dispose so the pending AutosaveAsync sees cancellation. Only the newest
        // token source is kept in _autosaveCts.
        _autosaveCts?.Cancel();
        _autosaveCts?.Dispose();
        _autosaveCts = new CancellationTokenSource();
        _autosavePending = true;

        // Fire-and-forget on purpose. Errors are handled inside AutosaveAsync, which reports them
        // through StatusText and a toast.
        _ = AutosaveAsync(_autosaveCts.Token);
    }

    /// <summary>
    /// Debounced save. The 600 ms delay restarts on every field change, because TriggerAutosave
    /// cancels the previous token. Only a pause of 600 ms without typing reaches UpdateAsync. For
    /// example, typing five characters 100 ms apart results in one PUT, about 600 ms after the last
    /// keystroke.
    /// </summary>
    private async Task AutosaveAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(600, ct);
            _autosavePending = false;

            // The field values are read after the delay, not when the save was triggered. The PUT
            // therefore carries whatever the fields hold at that moment, including edits that
            // arrived during the wait.
            var updated = await _felisEinsatzStore!.UpdateAsync(Einsatznummer, new FelisEinsatzUpdateDto
            {
                felis_einsatzschadenart = Einsatzschadenart,
                felis_einsatzstrasse = Einsatzstrasse,
                einsatzleiter = Einsatzleiter,
                einsatzlage = Einsatzlage,
                einsatzinfo = Einsatzinfo,
                einsatzort = Einsatzort,
                einsatzpostleitzahl = Einsatzpostleitzahl
            }, ct);

            _currentFelis = updated;

            await TryLoadJournalAsync();

            StatusText = "Auto gespeichert: " + Einsatznummer;
        }
        catch (OperationCanceledException)
        {
            // bewusst ignorieren (Debounce)
        }
        catch (Exception ex)
        {
            StatusText = "Auto-Save fehlgeschlagen.";
            await _host.ShowToastAsync("Auto-Save: " + ex.Message);
        }
    }

    [RelayCommand]
    private async Task CompleteEinsatzAsync()
    {
        if (string.IsNullOrWhiteSpace(Einsatznummer)) return;
        if (_felisEinsatzStore is null) return;

        // Completion requires all vehicles to be released first, meaning each card was removed by
        // status 1 or 2.
        if (EinsatzFahrzeuge.Count > 0)
        {
            await _host.ShowToastAsync("Nicht möglich: Es sind noch Fahrzeuge gebunden.");
            return;
        }

        try
        {
            StatusText = "Schließe Einsatz ab…";

            // ✅ Map beim Abschluss nacheinander: vor Complete EINMAL rendern,
            // danach nach Complete erneut einmal rendern.
            if (_mapStore is not null)
            {
                try
                {
                    await _mapStore.TriggerSnapshotRenderAsync(Einsatznummer);
                }
                catch
                {
                    // bewusst: Abschluss soll auch ohne Map funktionieren
                }
            }

            var updated = await _felisEinsatzStore.CompleteAsync(Einsatznummer);
            _currentFelis = updated;

            var row = FindEinsatzRowVm(Einsatznummer);
            if (row is not null) row.SetActionC(true);

            // ✅ Nach dem Complete-Journal-Event kommt ein zweiter Map-Pass
            if (_mapStore is not null)
            {
                try
                {
                    await _mapStore.TriggerSnapshotRenderAsync(Einsatznummer);
                }
                catch
                {
                    // bewusst: Abschluss soll auch ohne Map funktionieren
                }
            }

            await TryLoadJournalAsync();

            StatusText = "Einsatz abgeschlossen.";
            // Flags + Liste sicher refreshen
            await ApplyPersistedFlagsToListAsync();
        }
        catch (Exception ex)
        {
            await _host.ShowToastAsync(ex.Message);
            StatusText = "Abschluss fehlgeschlagen.";
        }
    }

    [RelayCommand]
    private async Task ExportJournalPdfAsync()
    {
        if (_journalStore is null) return;
        if (string.IsNullOrWhiteSpace(Einsatznummer)) return;

        try
        {
            JournalStatusText = "PDF wird erstellt…";

            var bytes = await _journalStore.DownloadJournalPdfAsync(Einsatznummer);

            var filename = $"felis_journal_{Einsatznummer}.pdf";

            // ✅ WinUI: FilePicker (SaveFileDialog)
            await SavePdfWithDialogWindowsAsync(bytes, filename);

            JournalStatusText = "PDF exportiert.";
        }
        catch (Exception ex)
        {
            JournalStatusText = "PDF Export fehlgeschlagen.";
            await _host.ShowToastAsync(ex.Message);
        }
    }

#if WINDOWS
    /// <summary>
    /// Uses the first MAUI window. Before its handler is created there is no native view, and Zero
    /// is returned.
    /// </summary>
    private static nint GetActiveWindowHandle()
    {
        // MAUI: aktuelles Window holen
        var window = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault();
        var nativeWindow = window?.Handler?.PlatformView; // MAUI WinUI Window (native)

        if (nativeWindow is null) return IntPtr.Zero;

        // MAUI/WinUI: HWND ziehen
        return WinRT.Interop.WindowNative.GetWindowHandle(nativeWindow);
    }
#endif

    /// <summary>
    /// A WinUI picker needs the native window handle before it is shown. Without
    /// InitializeWithWindow, PickSaveFileAsync cannot be displayed from a desktop app.
    /// </summary>
    private async Task SavePdfWithDialogWindowsAsync(byte[] bytes, string filename)
    {
#if WINDOWS
        var picker = new Windows.Storage.Pickers.FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            SuggestedFileName = filename
        };

        picker.FileTypeChoices.Add("PDF Dokument", new[] { ".pdf" });

        var hwnd = GetActiveWindowHandle();
        if (hwnd == IntPtr.Zero)
            throw new InvalidOperationException("Kein Window Handle verfügbar (MAUI Window nicht initialisiert).");

        // WinUI Picker an das App-Fenster koppeln
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

        var file = await picker.PickSaveFileAsync();
        // If the user cancels, the method returns normally, so the caller still shows "PDF
        // exportiert."
        if (file is null)
            return; // User hat abgebrochen -> kein Fehler

        // Datei schreiben (UWP Storage)
        await Windows.Storage.FileIO.WriteBytesAsync(file, bytes);

        await _host.ShowToastAsync("PDF gespeichert:\n" + file.Path);
#else
        // Off Windows the file is saved through the toolkit's file saver.
        var result = await CommunityToolkit.Maui.Storage.FileSaver.Default.SaveAsync(filename, new MemoryStream(bytes));
        result.EnsureSuccess();
        await _host.ShowToastAsync("PDF gespeichert:\n" + result.FilePath);
#endif
    }


    private async Task SavePdfWithShareAsync(byte[] bytes, string filename)
    {
        var tempPath = Path.Combine(FileSystem.CacheDirectory, filename);
        await File.WriteAllBytesAsync(tempPath, bytes);

        await Share.Default.RequestAsync(new ShareFileRequest
        {
            Title = "Journal als PDF speichern",
            File = new ShareFile(tempPath)
        });
    }
}
