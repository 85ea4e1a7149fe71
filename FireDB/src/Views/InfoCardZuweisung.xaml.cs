/*
 * A MAUI content view exposes a bindable title, subtitle, image and collection of InfoRow entries
 * for its XAML layout to bind to. Setting ImageSource runs a static callback that raises a change
 * notification for the computed HasImage flag, which has no bindable property of its own. The
 * constructor replaces the default Items collection with a fresh one for each card.
 */
using System.Collections.ObjectModel;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using System.Runtime.CompilerServices;

namespace FireDB.Views
{
    public partial class InfoCardZuweisung : ContentView
    {
        public static readonly BindableProperty TitleProperty =
            BindableProperty.Create(nameof(Title), typeof(string), typeof(InfoCardZuweisung));

        public static readonly BindableProperty SubtitleProperty =
            BindableProperty.Create(nameof(Subtitle), typeof(string), typeof(InfoCardZuweisung));

        public static readonly BindableProperty ImageSourceProperty =
            BindableProperty.Create(nameof(ImageSource), typeof(ImageSource), typeof(InfoCardZuweisung), propertyChanged: OnImageSourceChanged);

        /// <summary>
        /// The default collection object is created once here and would be shared by every card
        /// that never assigns Items.
        /// </summary>
        public static readonly BindableProperty ItemsProperty =
            BindableProperty.Create(nameof(Items), typeof(ObservableCollection<InfoRow>), typeof(InfoCardZuweisung), new ObservableCollection<InfoRow>());

        public InfoCardZuweisung()
        {
            InitializeComponent();
            // Assigning after InitializeComponent gives each card its own collection, so rows
            // added to one card never show up in another.
            Items = new ObservableCollection<InfoRow>();
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string Subtitle
        {
            get => (string)GetValue(SubtitleProperty);
            set => SetValue(SubtitleProperty, value);
        }

        public ImageSource ImageSource
        {
            get => (ImageSource)GetValue(ImageSourceProperty);
            set => SetValue(ImageSourceProperty, value);
        }

        private static void OnImageSourceChanged(BindableObject bindable, object? oldValue, object? newValue)
        {
            var card = (InfoCardZuweisung)bindable;
            card.OnPropertyChanged(nameof(HasImage)); // aktualisiert die Sichtbarkeit des Bildes
        }
        /// <summary>
        /// Computed on each read, so bindings only see the new value because OnImageSourceChanged
        /// announces it.
        /// </summary>
        public bool HasImage => ImageSource != null;

        public ObservableCollection<InfoRow> Items
        {
            get => (ObservableCollection<InfoRow>)GetValue(ItemsProperty);
            set => SetValue(ItemsProperty, value);
        }
    }
}
