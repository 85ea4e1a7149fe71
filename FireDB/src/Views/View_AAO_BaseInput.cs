/*
 * Adds a bindable EditorElementLabel string to View_AAO, defaulting to "Aussage", so XAML can set
 * or bind it.
 */
using FireDB.ViewModels;
using FELIS;
using FireDB.Client;
using System.Text.Json;
using FireDB.Shared;

namespace FireDB.Views
{
    public partial class View_AAO : ContentView
    {
        public static readonly BindableProperty EditorElementLabelProperty = BindableProperty.Create(
        propertyName: nameof(EditorElementLabel),
        returnType: typeof(string),
        declaringType: typeof(View_AAO),
        defaultValue: "Aussage");

        /// <summary>
        /// Reads and writes through the BindableProperty, so bindings see each change.
        /// </summary>
        public string EditorElementLabel
        {
            get => (string)GetValue(EditorElementLabelProperty);
            set => SetValue(EditorElementLabelProperty, value);
        }
    }
}
