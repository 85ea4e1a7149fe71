/*
 * Publishes the main window to the assistant context host as the view with key main. It lists the
 * four navigation actions offered there and two notes describing the view as the host for opening
 * other views.
 */
using System.Threading;
using System.Threading.Tasks;
using FireDB.KIAvatar.Actions;
using FireDB.KIAvatar.Context;

namespace FireDB.Services.KIAvatar;

/// <summary>
/// Meldet den Kontext der globalen MainPage als allgemeinen Host.
/// </summary>
public sealed class MainPageContextReporter
{
    private readonly AssistantContextHost _assistantContextHost;

    public MainPageContextReporter(AssistantContextHost assistantContextHost)
    {
        _assistantContextHost = assistantContextHost;
    }

    /// <summary>
    /// Returns the host's publish task without awaiting it, so the caller observes its completion
    /// and any failure.
    /// </summary>
    public Task PublishAsync(CancellationToken cancellationToken = default)
    {
        return _assistantContextHost.PublishViewAsync(
            viewKey: "main",
            viewTitle: "Hauptansicht",
            visibleActions: new[]
            {
                "navigate.open_view",
                "navigate.go_home",
                "open.admin",
                "open.kiavatar"
            },
            contextNotes: new[]
            {
                "Globale Navigationsansicht des FireDB-Clients.",
                "Dient als Host-Ebene für das Öffnen fachlicher Views."
            },
            cancellationToken: cancellationToken);
    }
}
