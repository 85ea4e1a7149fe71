/*
 * Observable view model for one vehicle card within an incident. The toolkit generates public
 * properties from the fields, and the two crew-count change hooks re-raise notification for the
 * derived StrengthText so bindings refresh it.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace FELIS.Module;

public partial class EinsatzFahrzeugCardVm : ObservableObject
{
    [ObservableProperty] private string einsatznummer = "";
    [ObservableProperty] private string fahrzeugId = "";
    [ObservableProperty] private string fahrzeugKennung = "";
    [ObservableProperty] private string fahrzeugTyp = "";
    [ObservableProperty] private int fmsStatus;
    [ObservableProperty] private DateTimeOffset? boundAtUtc;
    [ObservableProperty] private string fahrzeugFuehrer = "";
    [ObservableProperty] private int staerke = 0;
    [ObservableProperty] private int fuehrungskraefte = 0;
    [ObservableProperty] private int mannschaftStaerke = 0;
    [ObservableProperty] private int paTraeger = 0;
    [ObservableProperty] private string abschnitt = "";

    /// <summary>
    /// Shows the leader/crew split, e.g. 1 and 8 give "1/8"; when neither count is positive it
    /// shows "-", and Staerke is not consulted.
    /// </summary>
    public string StrengthText =>
        (Fuehrungskraefte > 0 || MannschaftStaerke > 0)
            ? $"{Fuehrungskraefte}/{MannschaftStaerke}"
            : "-";

    partial void OnFuehrungskraefteChanged(int value) =>
        OnPropertyChanged(nameof(StrengthText));

    partial void OnMannschaftStaerkeChanged(int value) =>
        OnPropertyChanged(nameof(StrengthText));
}
