/*
 * Enumerations for the AAO view's display mode and field kinds.
 */
namespace FireDB.ViewModels.Aao;

public enum AaoViewMode
{
    Plan,
    CurrentEffective,
    Historical
}

public enum AaoFieldKind
{
    Text,
    Number,
    Boolean,
    Date,
    Time,
    Choice,
    Reference
}
