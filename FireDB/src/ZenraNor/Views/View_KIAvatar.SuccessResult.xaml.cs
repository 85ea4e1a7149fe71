/*
 * Nested helper that pairs a string with a true flag in a tuple marking success.
 */
using ZenraNor.Module.KIAvatar.ViewModels;
using System.Runtime.CompilerServices;

namespace ZenraNor.Views {
    public partial class View_KIAvatar : ContentView {
        private sealed partial class ResultHelper {
            public ResultHelper() {
            }

            /// <summary>
            /// The text passes through unchanged, even when it is null.
            /// </summary>
            private static (string, bool) Success(string text) {
                return (text, true);
            }
        }
    }
}
