/*
 * Point-in-time picture of the client UI: the current view, the selected entity, a dirty flag,
 * open popups, visible fields and allowed actions, stamped with the UTC time of capture.
 */
namespace FireDB.KIAvatar.Context;

public sealed class ClientContextSnapshot
{
    public string? CurrentViewKey { get; set; }
    public string? CurrentViewTitle { get; set; }
    public string? SelectedEntityType { get; set; }
    public string? SelectedEntityId { get; set; }
    public bool IsDirty { get; set; }

    public List<string> OpenPopups { get; set; } = [];
    public Dictionary<string, string> VisibleFields { get; set; } = [];
    public List<string> AllowedActions { get; set; } = [];

    public DateTimeOffset CapturedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}
