/*
 * Holds the filter state of a shift planning screen: anchor time, period mode, the Own flag and a
 * state text. Every setter goes through Set, which raises PropertyChanged only when the value
 * actually changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FireDB.ViewModels;

public sealed class ShiftPlanningPlannerViewModel : INotifyPropertyChanged
{
    // Anker damit Dropdown auf „jetzt“ default steht
    public DateTimeOffset Anchor
    {
        get => anchor;
        set => Set(ref anchor, value);
    }
    /// <summary>
    /// Set once when the view model is created, so it holds that moment and not the time the
    /// dropdown is opened.
    /// </summary>
    private DateTimeOffset anchor = DateTimeOffset.Now;

    public ShiftPlanningPeriodMode Mode
    {
        get => mode;
        set => Set(ref mode, value);
    }
    private ShiftPlanningPeriodMode mode;

    public bool Own
    {
        get => own;
        set => Set(ref own, value);
    }
    private bool own;

    public string State
    {
        get => state;
        set => Set(ref state, value);
    }
    private string state = "Initial";

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set<T>(ref T field, T value, [CallerMemberName] string? property = null)
    {
        // Equal values return early, so assigning the current value raises no event; the property
        // name comes from the calling setter through CallerMemberName.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
    }
}
