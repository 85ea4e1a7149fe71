using FireDB.Helpers;
using FireDB.Services;
using FireDB.Shared.Constants;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace FireDB.Views;

/// <summary>
/// The respiratory protection views (PA devices, masks, lung demand valves) take input only from
/// users who may create or edit respiratory records; for others the view stays readable but
/// disabled. The rights are checked again whenever the access context changes.
/// </summary>
internal static class RespiratoryAccessUi
{
    public static void Apply(VisualElement view)
    {
        var access = ServiceHelper.GetService<IAccessContextService>();
        if (access is null) return;
        void Update() => view.IsEnabled = access.CanAccess(AccessTargets.RespiratoryCreate) || access.CanAccess(AccessTargets.RespiratoryEdit);
        Update();
        access.Changed += (_, _) => MainThread.BeginInvokeOnMainThread(Update);
    }
}
