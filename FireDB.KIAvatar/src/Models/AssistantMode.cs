/*
 * Assistant operating modes with fixed numeric values; LocalOnly is the default in the options.
 */
namespace FireDB.KIAvatar.Models;

public enum AssistantMode
{
    Disabled = 0,
    LocalOnly = 1,
    LocalWithServerReadTools = 2,
    Text = 3,
    Hybrid = 4
}
