/*
 * Identifies a user's session by revision number and user id.
 */
namespace FireDB.Shared.Navigation;

public readonly record struct ResourceNavigationSession(
    long Revision,
    string UserId);
