/*
 * First pane of a form for a service record, shown as a view that other code hosts. Once its
 * binding context becomes a DienstFormVM, it binds each input and the clear-fields button to that
 * view model. The next-page button only raises NextRequested, so the host decides how to move on.
 * The search button loads every record from the data store, shows them in a popup, and copies the
 * chosen one into the view model.
 */
using CommunityToolkit.Maui.Extensions;
using FireDB.ViewModels;

namespace FireDB.Views.Pane_Dienste;

public partial class Pane_Dienste_1 : ContentView
{
    private readonly FireDB.Converters.IntToStringConverter _intConv = new();

    public event EventHandler? NextRequested;
    public Pane_Dienste_1()
    {
        InitializeComponent();

        // Bindings are set in code whenever the context changes, and they resolve against the new
        // context. If the context is not a DienstFormVM, the earlier bindings stay in place.
        BindingContextChanged += (_, __) =>
        {
            if (BindingContext is not DienstFormVM vm)
                return;

            // TwoWay makes user edits write back into the view model as well as show its values.
            Dienstnummer_field.SetBinding(Entry.TextProperty, new Binding(nameof(DienstFormVM.Dienstnummer), BindingMode.TwoWay));

            DienstArt_field.SetBinding(Picker.SelectedItemProperty,           new Binding(nameof(DienstFormVM.Dienstart),        BindingMode.TwoWay));
            DienstStartDatum_field.SetBinding(DatePicker.DateProperty,        new Binding(nameof(DienstFormVM.Dienststartdatum), BindingMode.TwoWay));
            DienstStartUhrzeit_field.SetBinding(TimePicker.TimeProperty,      new Binding(nameof(DienstFormVM.Dienststartuhrzeit), BindingMode.TwoWay));

            DienstEndDatum_field.SetBinding(DatePicker.DateProperty,          new Binding(nameof(DienstFormVM.Dienstenddatum),   BindingMode.TwoWay));
            DienstEndUhrzeit_field.SetBinding(TimePicker.TimeProperty,        new Binding(nameof(DienstFormVM.Dienstenduhrzeit), BindingMode.TwoWay));

            DienstZug_field.SetBinding(Picker.SelectedItemProperty,           new Binding(nameof(DienstFormVM.Dienstzug),        BindingMode.TwoWay));
            DienstGruppe_field.SetBinding(Picker.SelectedItemProperty,        new Binding(nameof(DienstFormVM.Dienstgruppe),     BindingMode.TwoWay));

            Dienstleiter_field.SetBinding(Entry.TextProperty,                 new Binding(nameof(DienstFormVM.Dienstleiter),     BindingMode.TwoWay));
            DienstThema_field.SetBinding(Entry.TextProperty,                  new Binding(nameof(DienstFormVM.Dienstthema),      BindingMode.TwoWay));

            // Clearing the fields runs the view model's command, not code in this view.
            BtnDienst_FelderLeeren.SetBinding(Button.CommandProperty, new Binding(nameof(DienstFormVM.FelderLeerenCommand)));
        };
    }

    /// <summary>
    /// With no subscriber attached, clicking does nothing.
    /// </summary>
    private void BtnDienst_NextPage2_Clicked(object sender, EventArgs e)
            => NextRequested?.Invoke(this, EventArgs.Empty);



    private async void BtnDienstSuchePopup_Clicked(object sender, EventArgs e)
    {
        // A popup needs a host page, so this falls back to the app's first window when this view
        // has no window.
        var page = Window?.Page
                   ?? Application.Current?.Windows.FirstOrDefault()?.Page;

        if (page is null)
            return;

        var dienstDataStore = Helpers.ServiceHelper.GetRequiredService<Services.IDataStoreStringId<FireDB.Models.DienstReadDto, FireDB.Models.DienstCreateDto, FireDB.Models.DienstUpdateDto>>();
        var liste = await dienstDataStore.GetAllAsync();
        var popup = new Popups.DienstSuchePopup(liste);
        var result = await page.ShowPopupAsync<FireDB.Models.DienstReadDto>(popup);

        // Only a non-null record picked inside the popup is loaded. Dismissing the popup by
        // tapping outside it leaves the form unchanged.
        if (!result.WasDismissedByTappingOutsideOfPopup && result.Result is { } dto)
        {
            if (BindingContext is FireDB.ViewModels.DienstFormVM vm)
                vm.LoadFrom(dto);
        }
    }


    private void BtnDienst_FelderLeeren_Clicked(object sender, EventArgs e)
    {

    }
}
