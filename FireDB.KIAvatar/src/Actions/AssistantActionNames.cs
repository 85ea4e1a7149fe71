/*
 * String constants naming the assistant's navigation actions, so every caller and registry matches
 * action names by one shared spelling.
 */
namespace FireDB.KIAvatar.Actions;

public static class AssistantActionNames
{
    public const string OpenView = "OpenView";
    public const string GoHome = "GoHome";
    public const string OpenAdmin = "OpenAdmin";
    public const string OpenKIAvatar = "OpenKIAvatar";
    public const string OpenMitgliederverwaltung = "OpenMitgliederverwaltung";
}
