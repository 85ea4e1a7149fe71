/*
 * Immutable id-and-label pair; ToString returns Display, so pickers show the label.
 */
namespace FireDB;

public sealed class PickerItem
{
    public int Id { get; }
    public string Display { get; }

    public PickerItem(int id, string display)
    {
        Id = id;
        Display = display;
    }

    public override string ToString() => Display;
}
