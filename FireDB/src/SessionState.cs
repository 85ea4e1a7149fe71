/*
 * Holds the signed-in user, the token and the connection settings as static state shared across
 * the app. Setting or clearing the user bumps AuthRevision, so a caller can compare a saved
 * revision to notice any login change.
 */
namespace FireDB;

public sealed class SessionUser
{
    public string MitgliedId { get; init; } = "";
    public string DisplayName { get; init; } = "";

    public string? Vorname { get; init; }
    public string? Nachname { get; init; }
    public string? Role { get; init; }
    public string? OrtskommandoFunktion { get; init; }
    public string? Sonderfunktion { get; init; }
    public string? Dienstgrad { get; init; }
    public string? Abteilung { get; init; }
}

public static class SessionState
{
    public static SessionUser? CurrentUser { get; private set; }

    public static string? UserUuid => CurrentUser?.MitgliedId;

    public static string? DisplayName => CurrentUser?.DisplayName;
    public static string? Role => CurrentUser?.Role;
    public static string? OrtskommandoFunktion => CurrentUser?.OrtskommandoFunktion;
    public static string? Sonderfunktion => CurrentUser?.Sonderfunktion;

    /// <summary>
    /// A user object whose member id is empty or whitespace counts as signed out.
    /// </summary>
    public static bool IsAuthenticated => CurrentUser is not null && !string.IsNullOrWhiteSpace(CurrentUser.MitgliedId);

    public static string? Token { get; set; }

    public static long AuthRevision { get; private set; }

    public const string MsgAuthChanged = "Auth.Changed";

    public static void SetCurrentUser(SessionUser user)
    {
        CurrentUser = user;
        // Incremented even when the same user is set again, e.g. revision 3 becomes 4.
        AuthRevision++;
    }

    /// <summary>
    /// Clears the user and the token together; the API base URL and the workstation id are kept.
    /// </summary>
    public static void ClearAuth()
    {
        CurrentUser = null;
        Token = null;
        AuthRevision++;
    }
    public static string? ApiBaseUrl { get; set; }
    public static string? WorkstationId { get; set; }
}
