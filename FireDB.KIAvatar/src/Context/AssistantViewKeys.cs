/*
 * String keys that identify client views, so navigation code and context data use one shared
 * spelling.
 */
namespace FireDB.KIAvatar.Context;

public static class AssistantViewKeys
{
    public const string Main = "main";
    public const string Admin = "admin";
    public const string KIAvatar = "admin.kiavatar";
    public const string Mitgliederverwaltung = "mitglieder.main";
    public const string MitgliedDetail = "mitglied.detail";
    public const string EntityDetail = "entity.detail";
}
