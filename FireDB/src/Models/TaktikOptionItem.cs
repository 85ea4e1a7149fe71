/*
 * Pairs an id with a label. ToString returns the label, so controls that display items via
 * ToString show it.
 */
namespace FireDB.Models
{
    public sealed class TaktikOptionItem
    {
        public string Id { get; set; } = "";
        public string Label { get; set; } = "";
        public override string ToString() => Label;
    }
}
