/*
 * Dotted names for legacy actions, grouped by prefix: three under the login prefix and three under
 * the support prefix.
 */
namespace FireDB.KIAvatar.Actions;

public static class AssistantLegacyActionNames
{
    public const string LoginWithCredentials = "legacy.login.with_credentials";
    public const string LoginWithRfid = "legacy.login.with_rfid";
    public const string Logout = "legacy.login.logout";

    public const string SupportOpen = "legacy.support.open";
    public const string SupportClose = "legacy.support.close";
    public const string SupportSendMessage = "legacy.support.send_message";
}
