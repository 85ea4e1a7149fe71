/*
 * Kinds of field value, from plain text to enumeration.
 */
namespace FireDB.Models;

public enum QuavivelFieldKind
{
    Text,
    Date,
    Time,
    Number,
    Double,
    Boolean,
    Memo,
    Enum
}
