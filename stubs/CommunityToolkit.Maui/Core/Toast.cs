// Stand-in for CommunityToolkit.Maui (not served here): the toast contract.
namespace CommunityToolkit.Maui.Core;

public enum ToastDuration
{
    Short,
    Long
}

public interface IToast
{
    Task Show(CancellationToken token = default);
}
