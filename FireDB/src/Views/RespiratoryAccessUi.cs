using FireDB.Helpers;
using FireDB.Services;
using FireDB.Shared.Constants;

namespace FireDB.Views;

/// <summary>
/// Applies the member's respiratory-protection rights to an equipment view (bottles, masks, lung
/// demand valves, base units): without the create or edit target the view shows its data but takes
/// no input. It follows later changes of the access context (login, logout, policy reload).
/// </summary>
public static class RespiratoryAccessUi
{
    public static void Apply(View view)
    {
        var access = ServiceHelper.GetService<IAccessContextService>();
        if (access is null) return;
        void Update() => view.IsEnabled = access.IsSystemAdmin
            || access.CanAccess(AccessTargets.RespiratoryCreate)
            || access.CanAccess(AccessTargets.RespiratoryEdit);
        Update();
        access.Changed += (_, _) => view.Dispatcher.Dispatch(Update);
    }
}
