/*
 * Declares a P/Invoke import for the Windows App Runtime library's parameterless load-check entry
 * point, which returns an int.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

using System.Runtime.InteropServices;


internal static class NativeMethods
{
    [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern int WindowsAppRuntime_EnsureIsLoaded();
}
