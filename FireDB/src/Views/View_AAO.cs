/*
 * Builds the AAO matrix screen in code as one vertical stack of labels, pickers, a search bar and
 * two row lists, all bound by property name to AaoMatrixViewModel. None of the bindings names a
 * source, so every one resolves against the BindingContext that the returned layout inherits. The
 * two picker helpers share the items and selection wiring, and the catalog helper also sets which
 * property each item displays.
 */
namespace FireDB.Views;

using FireDB.Shared.DTOs.Aao;
using FireDB.ViewModels.Aao;

public partial class View_AAO : ContentView
{
    /// <summary>
    /// Children are added to the stack in the order listed below, which is their top-to-bottom
    /// order on screen.
    /// </summary>
    private View CreateAaoMatrixControls()
    {
        var statusLabel = new Label();
        statusLabel.SetBinding(Label.TextProperty, nameof(AaoMatrixViewModel.StatusText));

        // Each AaoSummaryDto appears by its DisplayText; SelectedItem binds two-way by default, so
        // a user's pick is written back to SelectedAao.
        var aaoPicker = new Picker { ItemDisplayBinding = new Binding(nameof(AaoSummaryDto.DisplayText)) };
        aaoPicker.SetBinding(Picker.ItemsSourceProperty, nameof(AaoMatrixViewModel.Aaos));
        aaoPicker.SetBinding(Picker.SelectedItemProperty, nameof(AaoMatrixViewModel.SelectedAao));

        var quickSearchBar = new SearchBar();
        // SearchBar.Text is two-way by default, so each keystroke updates QuickSearch.
        quickSearchBar.SetBinding(SearchBar.TextProperty, nameof(AaoMatrixViewModel.QuickSearch));

        // Filter pickers set no ItemDisplayBinding, so each entry shows its ToString() text.
        var categoryFilterPicker = CreateFilterPicker(nameof(AaoMatrixViewModel.CategoryFilters), nameof(AaoMatrixViewModel.CategoryFilter));
        var scopeFilterPicker = CreateFilterPicker(nameof(AaoMatrixViewModel.ScopeFilters), nameof(AaoMatrixViewModel.ScopeFilter));
        var displayFilterPicker = CreateFilterPicker(nameof(AaoMatrixViewModel.DisplayFilters), nameof(AaoMatrixViewModel.DisplayFilter));

        // No ItemTemplate is set on either row list, so rows render with their default ToString()
        // text.
        var standardRowsView = new CollectionView();
        standardRowsView.SetBinding(ItemsView.ItemsSourceProperty, nameof(AaoMatrixViewModel.StandardRows));

        var specialRowsView = new CollectionView();
        specialRowsView.SetBinding(ItemsView.ItemsSourceProperty, nameof(AaoMatrixViewModel.SpecialRows));

        // These catalog pickers show each item's Name, unlike the filter pickers above.
        var damageTypePicker = CreateCatalogPicker(nameof(AaoMatrixViewModel.DamageTypes), nameof(AaoMatrixViewModel.SelectedDamageType));
        var timeProfilePicker = CreateCatalogPicker(nameof(AaoMatrixViewModel.TimeProfiles), nameof(AaoMatrixViewModel.SelectedTimeProfile));
        var scopePicker = CreateCatalogPicker(nameof(AaoMatrixViewModel.Scopes), nameof(AaoMatrixViewModel.SelectedScope));
        var locationPicker = CreateCatalogPicker(nameof(AaoMatrixViewModel.Locations), nameof(AaoMatrixViewModel.SelectedLocation));

        var selectedAaoTextLabel = new Label();
        selectedAaoTextLabel.SetBinding(Label.TextProperty, nameof(AaoMatrixViewModel.SelectedAaoText));

        var selectedAaoStatusLabel = new Label();
        selectedAaoStatusLabel.SetBinding(Label.TextProperty, nameof(AaoMatrixViewModel.SelectedAaoStatus));

        var footerStatusLabel = new Label();
        // Binds the same StatusText as the top label, so one status message is shown at both ends
        // of the stack.
        footerStatusLabel.SetBinding(Label.TextProperty, nameof(AaoMatrixViewModel.StatusText));

        return new VerticalStackLayout
        {
            Children =
            {
                statusLabel,
                aaoPicker,
                quickSearchBar,
                categoryFilterPicker,
                scopeFilterPicker,
                displayFilterPicker,
                standardRowsView,
                specialRowsView,
                damageTypePicker,
                timeProfilePicker,
                scopePicker,
                locationPicker,
                selectedAaoTextLabel,
                selectedAaoStatusLabel,
                footerStatusLabel
            }
        };
    }

    /// <summary>
    /// Paths are plain strings resolved only at runtime; the nameof arguments at the call sites
    /// keep them matching real property names.
    /// </summary>
    private static Picker CreateFilterPicker(string itemsPath, string selectedPath)
    {
        var picker = new Picker();
        picker.SetBinding(Picker.ItemsSourceProperty, itemsPath);
        picker.SetBinding(Picker.SelectedItemProperty, selectedPath);
        return picker;
    }

    /// <summary>
    /// Identical to CreateFilterPicker except for ItemDisplayBinding, so bound items are expected
    /// to expose a Name property.
    /// </summary>
    private static Picker CreateCatalogPicker(string itemsPath, string selectedPath)
    {
        var picker = new Picker();
        picker.SetBinding(Picker.ItemsSourceProperty, itemsPath);
        picker.SetBinding(Picker.SelectedItemProperty, selectedPath);
        picker.ItemDisplayBinding = new Binding(nameof(AaoCatalogItemDto.Name));
        return picker;
    }
}
