/*
 * Contract that lists every assistant tool descriptor the catalog holds.
 */
using FireDB.KIAvatar.Tools;

namespace FireDB.KIAvatar.Abstractions;

public interface IAssistantToolCatalog
{
    IReadOnlyList<AssistantToolDescriptor> GetAll();
}
