/*
 * Assistant states; Off, Ready and Warning are aliases that share their values with Offline, Idle
 * and Error.
 */
namespace FireDB.KIAvatar.Models;

public enum AssistantState
{
    Offline = 0,
    Idle = 1,
    Listening = 2,
    Thinking = 3,
    Speaking = 4,
    Error = 5,
    ContextLoaded = 6,
    Off = Offline,
    Ready = Idle,
    Warning = Error
}
