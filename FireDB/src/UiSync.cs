/*
 * Static events report an integer id when a Pa, Mask or Fl entry is assigned or returned. Each
 * Raise method queues the invocation on the main thread and returns at once, so any thread may
 * call it while subscribers run on the main thread. The handler list is read only when the queued
 * call runs.
 */
using System;
using Microsoft.Maui.ApplicationModel;

namespace FireDB
{
    internal static class UiSync
    {
        /// <summary>
        /// Being static, these events keep every subscriber reachable until it unsubscribes.
        /// </summary>
        public static event Action<int>? PaAssigned;
        public static event Action<int>? PaReturned;
        public static event Action<int>? MaskAssigned;
        public static event Action<int>? MaskReturned;
        public static event Action<int>? FlAssigned;
        public static event Action<int>? FlReturned;

        public static void RaisePaAssigned(int id) =>
            MainThread.BeginInvokeOnMainThread(() => PaAssigned?.Invoke(id));

        public static void RaisePaReturned(int id) =>
            MainThread.BeginInvokeOnMainThread(() => PaReturned?.Invoke(id));

        public static void RaiseMaskAssigned(int id) =>
            MainThread.BeginInvokeOnMainThread(() => MaskAssigned?.Invoke(id));

        public static void RaiseMaskReturned(int id) =>
            MainThread.BeginInvokeOnMainThread(() => MaskReturned?.Invoke(id));

        public static void RaiseFlAssigned(int id) =>
            MainThread.BeginInvokeOnMainThread(() => FlAssigned?.Invoke(id));

        public static void RaiseFlReturned(int id) =>
            MainThread.BeginInvokeOnMainThread(() => FlReturned?.Invoke(id));
    }
}
