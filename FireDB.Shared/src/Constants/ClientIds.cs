/*
 * Four fixed client identifier strings, lowercase and hyphen-separated, so every project spells
 * them alike.
 */
namespace FireDB.Shared.Constants;

public static class ClientIds
{
    public const string FirstGlimpse = "first-glimpse";
    public const string FireBuddyTablet = "firebuddy-tablet";
    public const string FireDbDesktop = "firedb-desktop";
    public const string FelisTablet = "felis-tablet";
}
