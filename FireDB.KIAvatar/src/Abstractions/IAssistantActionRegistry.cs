/*
 * Contract that exposes the full list of known assistant action definitions.
 */
using FireDB.KIAvatar.Actions;

namespace FireDB.KIAvatar.Abstractions;

public interface IAssistantActionRegistry
{
    IReadOnlyList<AssistantActionDefinition> GetAll();
}
