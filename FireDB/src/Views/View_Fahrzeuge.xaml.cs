/*
 * A MAUI view that shows the sections and thumbnails of a DashboardVm and swaps its main content
 * with a horizontal slide. The constructor shows the current section's first thumbnail. Once the
 * view is loaded, it asks the vehicle HTTP store for the vehicles and hands them to the view
 * model. Taps on sections or thumbnails build a page from a content factory and pass it to
 * SlideToAsync. That method animates NextLayer in over CurrentLayer, then moves the content back
 * to CurrentLayer.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FireDB.Views
{
    public partial class View_Fahrzeuge : ContentView
    {
        public MainPage? _mainPage;

        // Zugriff auf die VM
        private DashboardVm? Vm => BindingContext as DashboardVm;

        public ICommand SelectSectionCommand { get; }
        public ICommand ThumbCommand { get; }

        public View_Fahrzeuge(MainPage mainPage)
        {
            SelectSectionCommand = new Command<SectionVm>(OnSectionTapped);
            ThumbCommand         = new Command<ThumbVm>(OnThumbTapped);

            // Vm only casts BindingContext, so every Vm! below depends on this assignment.
            BindingContext = new DashboardVm();
            InitializeComponent();

            _mainPage = mainPage;

            // Initiale Anzeige: erste Thumb-Factory im aktuellen Abschnitt
            var first = Vm!.CurrentThumbnails.Count > 0 ? Vm.CurrentThumbnails[0] : null;
            CurrentLayer.Content = first?.ContentFactory?.Invoke()
                                   ?? ViewFactories.TextCentered("Keine Inhalte");
            Loaded += async (_, _) => await LoadFahrzeugeAsync();
        }

        /// <summary>The vehicles as the vehicle store holds them; on the vehicles' section the first one's card shows.</summary>
        private async System.Threading.Tasks.Task LoadFahrzeugeAsync()
        {
            try
            {
                Vm!.ShowFahrzeuge(await FireDB.Helpers.ServiceHelper.GetRequiredService<FireDB.Services.FahrzeugeHttpStore>().GetAllAsync());
                // The content is replaced only while section 0 is selected, so a section the user
                // already switched to is not overwritten.
                if (Vm.SelectedIndex == 0)
                    CurrentLayer.Content = Vm.CurrentThumbnails.FirstOrDefault()?.ContentFactory() ?? ViewFactories.TextCentered("Keine Inhalte");
            }
            catch (Exception ex)
            {
                // No alert is shown when _mainPage has been cleared.
                if (_mainPage is not null) await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
            }
        }

        private async void OnSectionTapped(SectionVm section)
        {
            var idx = Vm!.Sections.IndexOf(section);
            // Sections not in the list, and taps on the already selected section, do nothing.
            if (idx < 0 || idx == Vm.SelectedIndex) return;

            // For example, going from index 1 to 3 gives 1, so the new page enters from the right;
            // going from 3 to 1 gives -1.
            int direction = idx > Vm.SelectedIndex ? 1 : -1;
            Vm.SelectedIndex = idx;

            var first = Vm.CurrentThumbnails.Count > 0 ? Vm.CurrentThumbnails[0] : null;
            var page  = first?.ContentFactory?.Invoke() ?? ViewFactories.TextCentered(section.Title);

            await SlideToAsync(page, direction);
        }

        private async void OnThumbTapped(ThumbVm thumb)
        {
            if (thumb == null) return;
            var page = thumb.ContentFactory?.Invoke() ?? ViewFactories.TextCentered("Kein Inhalt");
            // Thumbnails always slide in from the right.
            await SlideToAsync(page, direction: 1);
        }

        private async System.Threading.Tasks.Task SlideToAsync(View incoming, int direction)
        {
            if (incoming is null) return;

            // Uses the host's width, then this view's own width, and 800 only if neither has been
            // laid out yet.
            var width = (MainHost?.Width ?? 0) > 0 ? MainHost.Width : (Width > 0 ? Width : 800);

            // With width 400 and direction 1, the new page starts at 400 and the outgoing layer
            // ends at -400.
            NextLayer.TranslationX = direction * width;
            NextLayer.Content = incoming;
            NextLayer.IsVisible = true;

            var outgoing = CurrentLayer;

            await System.Threading.Tasks.Task.WhenAll(
                outgoing.TranslateTo(-direction * width, 0, length: 280, easing: Easing.CubicOut),
                NextLayer.TranslateTo(0, 0, length: 280, easing: Easing.CubicOut)
            );

            // Both layers are moved back to 0 and the content handed to CurrentLayer, so the next
            // slide starts from the same arrangement.
            var active = NextLayer.Content;
            NextLayer.Content = null;
            NextLayer.IsVisible = false;
            NextLayer.TranslationX = 0;

            outgoing.TranslationX = 0;
            CurrentLayer.Content = active;
        }
    }
}
