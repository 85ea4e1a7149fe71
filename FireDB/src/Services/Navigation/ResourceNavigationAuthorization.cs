/*
 * Answers navigation checks using the static SessionState and an access context. A captured
 * session, made of the auth revision and user id, is later compared with the live state to detect
 * that a login or logout happened in between.
 */
using FireDB.Shared.Navigation;

namespace FireDB.Services.Navigation;

public sealed class ResourceNavigationAuthorization : IResourceNavigationAuthorization
{
    private readonly IAccessContextService _accessContext;

    public ResourceNavigationAuthorization(IAccessContextService accessContext)
    {
        _accessContext = accessContext;
    }

    public ResourceNavigationSession CaptureSession() =>
        new(SessionState.AuthRevision, SessionState.UserUuid);

    /// <summary>
    /// This uses the global authenticated flag but the captured user id, so a session captured
    /// while nobody was logged in stays unauthenticated.
    /// </summary>
    public bool IsAuthenticated(ResourceNavigationSession session) =>
        SessionState.IsAuthenticated && !string.IsNullOrWhiteSpace(session.UserId);

    public bool IsCurrent(ResourceNavigationSession session) =>
        session.Revision == SessionState.AuthRevision &&
        string.Equals(session.UserId, SessionState.UserUuid, StringComparison.Ordinal);

    /// <summary>
    /// Returns false for every target until the access context reports that it is loaded.
    /// </summary>
    public bool CanAccess(string targetId) =>
        _accessContext.IsLoaded && _accessContext.CanAccess(targetId);
}
