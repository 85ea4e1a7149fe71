/*
 * Keeps the current user's task page from the procurement API, raises Changed after every refresh,
 * and turns a chosen task into a navigation request for the dispatcher. RefreshAsync skips calls
 * that overlap a running load, empties the cached page when the session revision has moved, and
 * swallows any failure by publishing an empty page. OpenAsync refreshes first, then alerts when
 * nothing is open, opens a lone task at once, or lets the user pick one from an action sheet.
 * NavigateAsync sends the same request for a given task without refreshing.
 */
using FireDB.Client.Procurement.Api;
using FireDB.Client.Procurement.Caching;
using FireDB.Shared.DTOs.Platform;
using FireDB.Shared.Navigation;
using Microsoft.Maui.Controls;

namespace FireDB.PIM.Tasks;

public sealed class PlatformUserTaskController
{
  private readonly IProcurementApiClient api;
  private readonly IProcurementSessionRevision session;
  private readonly IResourceNavigationDispatcher dispatcher;
  private UserTaskPageDto current = new(0, []);
  /// <summary>
  /// Starts at -1 so the first refresh sees any other session revision as a change.
  /// </summary>
  private long revision = -1;
  private bool loading;

  public event EventHandler? Changed;

  public PlatformUserTaskController(
    IProcurementApiClient api,
    IProcurementSessionRevision session,
    IResourceNavigationDispatcher dispatcher)
  {
    this.api = api;
    this.session = session;
    this.dispatcher = dispatcher;
  }

  public UserTaskPageDto Current => current;

  public async Task RefreshAsync(CancellationToken ct = default)
  {
    // A second call during a load returns at once without waiting, so its caller reads whatever
    // page is current at that moment.
    if (loading)
    {
      return;
    }

    loading = true;

    try
    {
      var rev = session.CurrentRevision;

      // Clearing here means Current shows an empty page, not the previous session's tasks, while
      // the fetch below is awaited.
      if (rev != revision)
      {
        current = new UserTaskPageDto(0, []);
        revision = rev;
      }

      current = await api.GetMyTasksAsync(ct);
      Changed?.Invoke(this, EventArgs.Empty);
    }
    catch
    {
      current = new UserTaskPageDto(0, []);
      Changed?.Invoke(this, EventArgs.Empty);
    }
    finally
    {
      loading = false;
    }
  }

  public async Task OpenAsync(
    Page owner,
    CancellationToken ct = default)
  {
    await RefreshAsync(ct);

    if (current.OpenCount == 0)
    {
      await owner.DisplayAlert(
        "Meine Aufgaben",
        "Keine offenen Aufgaben.",
        "OK");

      return;
    }

    // Exactly one item opens without a prompt; any other count goes through the action sheet.
    UserTaskDto? task = current.Items.Count == 1
      ? current.Items[0] : null;

    if (task is null)
    {
      // The "1.", "2." prefixes keep labels distinct, so IndexOf below maps back to the right item
      // even when two tasks render the same text.
      var labels = current.Items.Select((x, i) =>
        $"{i + 1}. {x.Title} · {x.RequiredRoleDisplayName} · "
        + $"{Scope(x)} · "
        + $"{x.BecameActionableAt.LocalDateTime:g}")
        .ToArray();

      var chosen = await owner.DisplayActionSheet(
        "Meine Aufgaben",
        "Abbrechen",
        null,
        labels);

      // Cancelling or dismissing returns text that is not among the labels, giving -1 and leaving
      // task null.
      var index = Array.IndexOf(labels, chosen);

      if (index >= 0)
      {
        task = current.Items[index];
      }
    }

    if (task is null)
    {
      return;
    }

    // The resource kind gets a "procurement-" prefix, e.g. kind "order" becomes
    // "procurement-order".
    await dispatcher.OpenAsync(new ResourceNavigationRequest(
      "pim",
      "procurement-" + task.Navigation.ResourceKind,
      task.Navigation.ResourceId,
      task.Navigation.ActionContext),
      ct);
  }

  public Task<ResourceNavigationResult> NavigateAsync(
    UserTaskDto task,
    CancellationToken ct = default)
  {
    return dispatcher.OpenAsync(new ResourceNavigationRequest(
      "pim",
      "procurement-" + task.Navigation.ResourceKind,
      task.Navigation.ResourceId,
      task.Navigation.ActionContext),
      ct);
  }

  /// <summary>
  /// Uses the "reference" entry of the scope; falls back to "Scope" when the key is missing or its
  /// value converts to null.
  /// </summary>
  private static string Scope(
    UserTaskDto task)
  {
    return task.OrganizationalScope
      .TryGetValue("reference", out var value)
        ? Convert.ToString(value) ?? "Scope"
        : "Scope";
  }
}
