/*
 * Supplies a fixed, static list of five navigation actions that the assistant may trigger on the
 * client. Each action has a technical name, German display text and an optional target view key.
 * Every call to GetAll returns the same shared list instance. The five names match the hard-coded
 * accepted set in InMemoryAssistantActionBus, so an action added here is rejected by that bus
 * until it is also added there.
 */
using FireDB.KIAvatar.Actions;
using FireDB.KIAvatar.Abstractions;

namespace FireDB.KIAvatar.Services;

public sealed class DefaultAssistantActionRegistry : IAssistantActionRegistry
{
    /// <summary>
    /// Built once per process; none of the five entries requires confirmation.
    /// </summary>
    private static readonly IReadOnlyList<AssistantActionDefinition> _actions = new List<AssistantActionDefinition>
    {
        new()
        {
            // OpenView is the only entry without a fixed TargetViewKey; the other four each name
            // one fixed view key.
            Name = "OpenView",
            DisplayName = "View öffnen",
            Description = "Öffnet eine registrierte View anhand ihres technischen View-Keys.",
            TargetViewKey = null,
            RequiresConfirmation = false
        },
        new()
        {
            Name = "GoHome",
            DisplayName = "Startseite öffnen",
            Description = "Wechselt zurück auf die Startseite.",
            TargetViewKey = "main",
            RequiresConfirmation = false
        },
        new()
        {
            Name = "OpenAdmin",
            DisplayName = "Admin öffnen",
            Description = "Öffnet den Admin-Bereich.",
            TargetViewKey = "admin",
            RequiresConfirmation = false
        },
        new()
        {
            Name = "OpenKIAvatar",
            DisplayName = "KI-Avatar Verwaltung öffnen",
            Description = "Öffnet die Verwaltungsseite des KI-Avatars.",
            TargetViewKey = "admin.kiavatar",
            RequiresConfirmation = false
        },
        new()
        {
            Name = "OpenMitgliederverwaltung",
            DisplayName = "Mitgliederverwaltung öffnen",
            Description = "Öffnet die Mitgliederverwaltung.",
            TargetViewKey = "mitglieder.main",
            RequiresConfirmation = false
        }
    };

    public IReadOnlyList<AssistantActionDefinition> GetAll() => _actions;
}
