/*
 * Holds the display state of one runtime asset entry for data binding, as a private model nested
 * in View_KIAvatar. Each of its six properties stores its value in a backing field and raises
 * PropertyChanged only when the value really changes, so bound controls refresh only then. Until a
 * setter is called, an entry shows no name or key and the path "-", and it is marked with "Nein"
 * in red.
 */
#nullable disable
namespace FireDB.Views
{
    using System.ComponentModel;
    using System.Text.Json;
    using FireDB.KIAvatar;
    using FireDB.Models;
    using FireDB.Services;
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.Controls.Xaml;
    using Microsoft.Maui.Graphics;

    public partial class View_KIAvatar : ContentView
    {
        private sealed partial class RuntimeAssetDisplay : INotifyPropertyChanged
        {
            /// <summary>
            /// Raised by each setter after the new value is stored, with the property name taken
            /// from nameof so a rename keeps bindings consistent.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// The null-conditional call skips building the event args when nothing is subscribed.
            /// </summary>
            private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

            private string _displayName = string.Empty;
            /// <summary>
            /// The text and colour together start in the not-found state until ExistsText and
            /// ExistsColor are set.
            /// </summary>
            private string _existsText = "Nein";
            private Color _existsColor = Colors.Red;
            private string _keyText = string.Empty;
            private string _details = string.Empty;
            /// <summary>
            /// Shown as "-" rather than empty, so an unresolved path still has a visible
            /// placeholder.
            /// </summary>
            private string _resolvedPathText = "-";

            /// <summary>
            /// Ruft den DisplayName-Wert ab oder legt ihn fest.
            /// </summary>
            public string DisplayName
            {
                get => _displayName;
                set
                {
                    // The static Equals also treats two nulls as equal, so setting the same value
                    // again raises no event.
                    if (Equals(_displayName, value))
                    {
                        return;
                    }

                    // The field is assigned before the event so that handlers reading DisplayName
                    // see the new value.
                    _displayName = value;
                    OnPropertyChanged(nameof(DisplayName));
                }
            }

            /// <summary>
            /// Ruft den ExistsText-Wert ab oder legt ihn fest.
            /// </summary>
            public string ExistsText
            {
                get => _existsText;
                set
                {
                    if (Equals(_existsText, value))
                    {
                        return;
                    }

                    _existsText = value;
                    OnPropertyChanged(nameof(ExistsText));
                }
            }

            /// <summary>
            /// Ruft den ExistsColor-Wert ab oder legt ihn fest.
            /// </summary>
            public Color ExistsColor
            {
                get => _existsColor;
                set
                {
                    // Color is compared through object Equals, so whether an equal-valued Color
                    // raises the event depends on that type's Equals.
                    if (Equals(_existsColor, value))
                    {
                        return;
                    }

                    _existsColor = value;
                    OnPropertyChanged(nameof(ExistsColor));
                }
            }

            /// <summary>
            /// Ruft den KeyText-Wert ab oder legt ihn fest.
            /// </summary>
            public string KeyText
            {
                get => _keyText;
                set
                {
                    if (Equals(_keyText, value))
                    {
                        return;
                    }

                    _keyText = value;
                    OnPropertyChanged(nameof(KeyText));
                }
            }

            /// <summary>
            /// Ruft den Details-Wert ab oder legt ihn fest.
            /// </summary>
            public string Details
            {
                get => _details;
                set
                {
                    if (Equals(_details, value))
                    {
                        return;
                    }

                    _details = value;
                    OnPropertyChanged(nameof(Details));
                }
            }

            /// <summary>
            /// Ruft den ResolvedPathText-Wert ab oder legt ihn fest.
            /// </summary>
            public string ResolvedPathText
            {
                get => _resolvedPathText;
                set
                {
                    if (Equals(_resolvedPathText, value))
                    {
                        return;
                    }

                    // As in the other setters, storing before notifying keeps ResolvedPathText
                    // consistent for handlers.
                    _resolvedPathText = value;
                    OnPropertyChanged(nameof(ResolvedPathText));
                }
            }
        }
    }
}
