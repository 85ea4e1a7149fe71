/*
 * Lets inventory views refresh content and cancel pending work.
 */
namespace FireDB.PIM.Views;

internal interface InventoryViewLifecycle
{
    Task RefreshAsync();
    void CancelPendingOperations();
}
