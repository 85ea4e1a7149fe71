/*
 * Supplies a fixed, static list of five tool descriptors that describe what the assistant may do
 * on the client and server. Three tools read client state or open a view, one triggers a client
 * action, and one is a placeholder for server reads. GetAll returns the same shared list on every
 * call, so nothing is copied per caller. client.invoke_action is the only tool that needs
 * confirmation, and server.read_data is the only one disabled by default. The example view keys in
 * client.open_view match the target keys in DefaultAssistantActionRegistry.
 */
using FireDB.KIAvatar.Abstractions;
using FireDB.KIAvatar.Tools;

namespace FireDB.KIAvatar.Services;

public sealed class DefaultAssistantToolCatalog : IAssistantToolCatalog
{
    /// <summary>
    /// Tools without parameters keep the empty Parameters dictionary from the descriptor's
    /// initializer. Where parameters exist, the map goes from parameter name to a human-readable
    /// description, not to a type.
    /// </summary>
    private static readonly IReadOnlyList<AssistantToolDescriptor> _tools = new List<AssistantToolDescriptor>
    {
        new()
        {
            // Tool names use a "client." or "server." prefix to show which side the tool acts on.
            Name = "client.get_context",
            DisplayName = "Client-Kontext lesen",
            Description = "Liest die aktuelle View, offene Popups, markierte Datensätze und erlaubte Aktionen des laufenden MAUI-Clients.",
            RequiresConfirmation = false,
            EnabledByDefault = true
        },
        new()
        {
            Name = "client.list_actions",
            DisplayName = "Client-Aktionen auflisten",
            Description = "Liest die aktuell registrierten Client-Aktionen des Action Bus, inklusive Parameterbeschreibung und Handler-Zuordnung.",
            RequiresConfirmation = false,
            EnabledByDefault = true
        },
        new()
        {
            Name = "client.open_view",
            DisplayName = "View öffnen",
            Description = "Öffnet eine registrierte MAUI-View über ihren technischen View-Key, zum Beispiel main, admin, admin.kiavatar oder mitglieder.main.",
            RequiresConfirmation = false,
            EnabledByDefault = true,
            Parameters = new Dictionary<string, string>
            {
                ["viewKey"] = "Technischer Schlüssel der Ziel-View"
            }
        },
        new()
        {
            Name = "client.invoke_action",
            DisplayName = "Client-Aktion auslösen",
            Description = "Löst eine registrierte und freigegebene Client-Aktion aus. Für Navigation soll bevorzugt client.open_view verwendet werden.",
            RequiresConfirmation = true,
            EnabledByDefault = true,
            Parameters = new Dictionary<string, string>
            {
                ["action"] = "Technischer Name der Client-Aktion"
            }
        },
        new()
        {
            Name = "server.read_data",
            DisplayName = "Serverdaten lesen",
            Description = "Platzhalter für spätere FastAPI-Read-Tools.",
            RequiresConfirmation = false,
            EnabledByDefault = false
        }
    };

    public IReadOnlyList<AssistantToolDescriptor> GetAll() => _tools;
}
