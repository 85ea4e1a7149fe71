/*
 * Contract for reading the current client context snapshot and publishing a new one.
 */
using FireDB.KIAvatar.Context;

namespace FireDB.KIAvatar.Abstractions;

public interface IAssistantContextStore
{
    ClientContextSnapshot GetCurrent();
    void Publish(ClientContextSnapshot snapshot);
}
