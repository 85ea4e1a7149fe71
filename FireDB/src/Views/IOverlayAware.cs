/*
 * Contract for views that report an open overlay and can close it.
 */
namespace FireDB.Views
{
    public interface IOverlayAware
    {
        bool IsOverlayOpen { get; }
        void CloseOverlaySafely();
    }
}
