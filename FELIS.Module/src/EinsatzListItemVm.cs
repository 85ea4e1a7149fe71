/*
 * Wraps one incident list entry for display, exposing the DTO's fields read-only and keeping three
 * action flags as observable state seeded from the DTO. Each flag drives an icon property that
 * switches between a red and a green image, and each flag's change hook re-raises notification for
 * its icon. The row background alternates by the index given at construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FELIS.Module.Models;
using Microsoft.Maui.Graphics;

namespace FELIS.Module;

public partial class EinsatzListItemVm : ObservableObject
{
    private readonly EinsatzListDto _dto;

    private const string ICON_RED = "felis_einsatzicon_rot.png";
    private const string ICON_GREEN = "felis_einsatzicon_gruen.png";

    [ObservableProperty] private bool actionAStarted;
    [ObservableProperty] private bool actionBStatus4Seen;
    [ObservableProperty] private bool actionCCompleted;

    public string EinsatzId => _dto.EinsatzId;
    public string Einsatznummer => _dto.Einsatznummer;
    public DateTime? Einsatzstartdatum => _dto.Einsatzstartdatum;

    public string EinsatzstartuhrzeitText
    {
        get
        {
            var t = _dto.Einsatzstartuhrzeit;
            if (string.IsNullOrWhiteSpace(t)) return "00:00";
            // Keeps only the first five characters, e.g. "14:32:10" becomes "14:32"; shorter
            // strings pass through unchanged, and null or blank gives "00:00".
            return t.Length >= 5 ? t.Substring(0, 5) : t;
        }
    }

    public string Einsatzschadenart => _dto.Einsatzschadenart;
    public string? Einsatzstrasse => _dto.Einsatzstrasse;
    public string? Einsatzpostleitzahl => _dto.Einsatzpostleitzahl;
    public string? Einsatzort => _dto.Einsatzort;

    public Color RowBackground { get; }

    public string ActionAIcon => ActionAStarted ? ICON_GREEN : ICON_RED;
    public string ActionBIcon => ActionBStatus4Seen ? ICON_GREEN : ICON_RED;
    public string ActionCIcon => ActionCCompleted ? ICON_GREEN : ICON_RED;

    /// <summary>
    /// These setters and the ActionA..C getters are aliases over the same three flags, so setting
    /// through them also notifies the matching icon.
    /// </summary>
    public void SetActionA(bool value) => ActionAStarted = value;
    public void SetActionB(bool value) => ActionBStatus4Seen = value;
    public void SetActionC(bool value) => ActionCCompleted = value;

    public bool ActionA => ActionAStarted;
    public bool ActionB => ActionBStatus4Seen;
    public bool ActionC => ActionCCompleted;

    public EinsatzListItemVm(EinsatzListDto dto, int rowIndex)
    {
        _dto = dto;
        // Even indices get white and odd ones light grey, e.g. row 0 white, row 1 grey; the color
        // is fixed here and not updated if the item later moves.
        RowBackground = (rowIndex % 2 == 0) ? Colors.White : Color.FromArgb("#F0F0F0");

        // Assigns through the generated properties; the icons are computed on read, so they match
        // the DTO flags from the first binding.
        ActionAStarted    = dto.ActionAStarted;
        ActionBStatus4Seen = dto.ActionBStatus4Seen;
        ActionCCompleted  = dto.ActionCCompleted;
    }

    partial void OnActionAStartedChanged(bool value)
        => OnPropertyChanged(nameof(ActionAIcon));

    partial void OnActionBStatus4SeenChanged(bool value)
        => OnPropertyChanged(nameof(ActionBIcon));

    partial void OnActionCCompletedChanged(bool value)
        => OnPropertyChanged(nameof(ActionCIcon));
}
