/*
 * Parameter keys for legacy actions: username, secret and uid for login, and category and message
 * for support.
 */
namespace FireDB.KIAvatar.Actions;

public static class AssistantLegacyActionParameters
{
    public const string Username = "username";
    public const string Secret = "secret";
    public const string Uid = "uid";

    public const string Category = "category";
    public const string Message = "message";
}
