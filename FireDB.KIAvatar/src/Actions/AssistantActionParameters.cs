/*
 * Shared key constants for building or reading the parameter dictionaries of action requests.
 */
namespace FireDB.KIAvatar.Actions;

public static class AssistantActionParameters
{
    public const string ViewKey = "viewKey";
    public const string PopupKey = "popupKey";
    public const string Field = "field";
    public const string Value = "value";
    public const string Action = "action";
}
