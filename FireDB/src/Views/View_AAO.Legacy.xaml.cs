/*
 * Code-behind for the AAO view: it sizes the status matrix and the vehicle and patient list
 * columns, and opens the mission wizard popup when the bound AaoVM raises WizardRequested. On
 * Loaded it reattaches that handler and queues a delayed two-pass layout. Later size changes of
 * either list rerun only the width calculation. Every layout step goes through a Safe wrapper that
 * catches exceptions and writes them to debug output, so a layout failure never escapes into the
 * UI event that triggered it.
 */
using FireDB.Helpers;
using FireDB.Shared;
using FireDB.ViewModels.Aao;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Maui.Views;
using FireDB.Views.Popups;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Text.Json;

namespace FireDB.Views;

public partial class View_AAO : ContentView
{
    public View_AAO()
    {
        InitializeComponent();

        Loaded += View_AAO_Loaded;
        Unloaded += View_AAO_Unloaded;

        // The handler is attached here only if a binding context already exists at construction;
        // Loaded attaches it again, removing it first, so this early subscription is not doubled.
        if (BindingContext is AaoVM tagVM)
        {
            tagVM.WizardRequested += TagVM_WizardRequested;
        }
    }

    private void View_AAO_Loaded(object? sender, EventArgs e)
    {
        if (BindingContext is AaoVM loadedVM)
        {
            // Removing before adding leaves at most one subscription of this handler on the view
            // model, even when Loaded fires more than once.
            loadedVM.WizardRequested -= TagVM_WizardRequested;
            loadedVM.WizardRequested += TagVM_WizardRequested;
        }

        // The two 150 ms waits give the view time to be measured before the width math reads
        // Width. The second pass recalculates once the first pass has changed the layout.
        Dispatcher.Dispatch(async () =>
        {
            await Task.Delay(150);

            ApplyFavoriteLayoutsSafe();
            ApplyAaoCalculatedLayoutWidthsSafe();

            await Task.Delay(150);

            ApplyAaoCalculatedLayoutWidthsSafe();
            ApplyAaoFirstColumnLayoutSafe();
        });
    }

    private void View_AAO_Unloaded(object? sender, EventArgs e)
    {
        if (BindingContext is AaoVM tagVM)
        {
            // Detaching on unload stops the view model from calling back into a view that is no
            // longer shown.
            tagVM.WizardRequested -= TagVM_WizardRequested;
        }
    }

    private async void TagVM_WizardRequested(object? sender, EventArgs e)
    {
        // Events from any sender other than an AaoVM are ignored.
        if (sender is not AaoVM vm)
            return;

        await ShowEinsatzWizardPopup(vm);
    }

    /// <summary>
    /// Base width of one image column; the vehicle and patient lists are given twice this value.
    /// </summary>
    private const double AaoImageBaseWidth = 98;
    private const double AaoListViewPadding = 8;
    private const double AaoColumnSpacing = 6;

    /// <summary>
    /// Uses the page of the first application window and silently does nothing if there is none.
    /// The import starts only after the awaited popup call returns.
    /// </summary>
    private async Task ShowEinsatzWizardPopup(AaoVM aaoVm)
    {
        Window? window = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault();
        Page? page = window?.Page;

        if (page == null)
            return;

        FireDB.Views.Popups.EinsatzWizardPopup popup = new FireDB.Views.Popups.EinsatzWizardPopup();
        popup.Margin = new Thickness(0);
        popup.Padding = new Thickness(0);
        await page.ShowPopupAsync(popup, new PopupOptions
        {
            Shape = null,
            CanBeDismissedByTappingOutsideOfPopup = true,
            PageOverlayColor = Colors.Transparent
        });

        // execute import now
        await popup.ExewcuteImport(aaoVm, new Command(() =>
        {
            // The callback does not relayout inline; it posts the quick-access layout to the
            // application dispatcher.
            Microsoft.Maui.Controls.Application.Current?.Dispatcher.Dispatch(() =>
            {
                ApplyFavoriteLayoutsSafe();
            });
        }));
    }

    /// <summary>
    /// Same steps as the AaoVM overload, but a FzLandeskonzeptVM is passed to the import.
    /// </summary>
    private async Task ShowEinsatzWizardPopup(FzLandeskonzeptVM fzlVm)
    {
        Window? window = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault();
        Page? page = window?.Page;

        if (page == null)
            return;

        FireDB.Views.Popups.EinsatzWizardPopup popup = new FireDB.Views.Popups.EinsatzWizardPopup();
        popup.Margin = new Thickness(0);
        popup.Padding = new Thickness(0);
        await page.ShowPopupAsync(popup, new PopupOptions
        {
            Shape = null,
            CanBeDismissedByTappingOutsideOfPopup = true,
            PageOverlayColor = Colors.Transparent
        });

        // execute import now
        await popup.ExewcuteImport(fzlVm, new Command(() =>
        {
            Microsoft.Maui.Controls.Application.Current?.Dispatcher.Dispatch(() =>
            {
                ApplyFavoriteLayoutsSafe();
            });
        }));
    }

    private void ApplyFavoriteLayoutsSafe()
    {
        try
        {
            // If the quick-access control is null, nothing happens.
            EAT_QuickAccess_LV?.LayoutQuickAccess();
        }
        catch (Exception ex)
        {
            Debug.WriteLine("LayoutQuickAccess failed: " + ex);
        }
    }

    private void VehiclesListView_SizeChanged(object? sender, EventArgs e)
    {
        ApplyAaoCalculatedLayoutWidthsSafe();
    }

    private void PatientsListView_SizeChanged(object? sender, EventArgs e)
    {
        ApplyAaoCalculatedLayoutWidthsSafe();
    }

    /// <summary>
    /// Either view may be null; every caller skips null entries.
    /// </summary>
    private IEnumerable<View?> GetAaoDirectMatrixViews()
    {
        yield return AaoMatrix_Einsatz_StatusSummary;
        yield return AaoMatrix_Einsatz_StatusVehicle_N1;
    }

    private int GetVisibleAaoDirectMatrixColumnCount()
    {
        int count = 0;

        foreach (View? view in GetAaoDirectMatrixViews())
        {
            if (view == null || !view.IsVisible)
                continue;

            count++;
        }

        // Never returns less than 1, so the later division by the column count cannot divide by
        // zero; with both views hidden the result is 1.
        return Math.Max(1, count);
    }

    private void ApplyAaoCalculatedLayoutWidthsSafe()
    {
        try
        {
            ApplyAaoCalculatedLayoutWidths();
        }
        catch (Exception ex)
        {
            Debug.WriteLine("ApplyAaoCalculatedLayoutWidths failed: " + ex);
        }
    }

    private void ApplyAaoCalculatedLayoutWidths()
    {
        if (BindingContext is not AaoVM vm)
            return;

        // Example: Width 800 gives 800 − 16 − 12 = 772. With both matrix views visible, columns =
        // 2, image columns = 196 and spacing = 6, so totalColumnsWidth = 196 + 8 + 6 = 210. Then
        // listWidth = 772 − 210 − 8 = 554, and each matrix view gets 277.
        double containerWidth = GetAaoAvailableWidth();
        int columnCount = GetVisibleAaoDirectMatrixColumnCount();

        double imageWidth = GetAaoCurrentImageWidth(vm.AaoMatrixItems);
        double dynamicImageWidth = imageWidth * 2;
        double totalSpacingWidth = AaoColumnSpacing * Math.Max(0, columnCount - 1);
        double totalColumnsWidth =
            dynamicImageWidth +
            AaoListViewPadding +
            totalSpacingWidth;

        double listWidth =
            containerWidth -
            totalColumnsWidth -
            AaoListViewPadding;

        // Die direkte Statusmatrix an ihre tatsächliche Spaltenzahl anpassen:
        // Spaltenbreite = listWidth / Anzahl der sichtbaren Spalten.
        ApplyWidthToViews(GetAaoDirectMatrixViews(), listWidth / columnCount);

        // Fahrzeug- und Patienten-ListViews erhalten als eigenständige Spalten die Bildbreite.
        ApplyWidthToView(VehiclesListView, dynamicImageWidth);
        // Both lists get 196, which is the same value ApplyAaoFirstColumnLayout later sets.
        ApplyWidthToView(PatientsListView, dynamicImageWidth);
    }


    /// <summary>
    /// The source argument is not read; the result is always the fixed base width of 98.
    /// </summary>
    private double GetAaoCurrentImageWidth(IEnumerable<AaoMatrixCellPresentation>? source)
    {
        double width = AaoImageBaseWidth;
        return width;
    }

    private void ApplyAaoFirstColumnLayoutSafe()
    {
        try
        {
            ApplyAaoFirstColumnLayout();
        }
        catch (Exception ex)
        {
            Debug.WriteLine("ApplyAaoFirstColumnLayout failed: " + ex);
        }
    }

    private void ApplyAaoFirstColumnLayout()
    {
        if (BindingContext is not AaoVM vm)
            return;

        double currentScale = AaoImageBaseWidth;
        // 98 × 2 = 196, matching the dynamic image width used by the calculated layout.
        double newWidth = currentScale * 2;

        ApplyWidthToView(VehiclesListView, newWidth);
        ApplyWidthToView(PatientsListView, newWidth);
    }

    private double GetAaoAvailableWidth()
    {
        return GetUsableAaoAvailableWidth();
    }

    private double GetUsableAaoAvailableWidth()
    {
        // Before layout, Width is not yet positive in MAUI, so the parent's width is used instead.
        // The result can still be zero or negative; ApplyWidthToView clamps it later.
        double width = Width;

        if (width <= 0 && Parent is View parentView)
            width = parentView.Width;

        // Padding + Spacing
        width = width - 2 * AaoListViewPadding - 2 * AaoColumnSpacing;

        return width;
    }

    private void ApplyWidthToViews(IEnumerable<View?> views, double width)
    {
        foreach (View? view in views)
        {
            ApplyWidthToView(view, width);
        }
    }

    private void ApplyWidthToView(View? view, double width)
    {
        if (view == null)
            return;

        // The width is clamped to at least 48 and then rounded, e.g. 277.4 → 277 and −20 → 48.
        double safeWidth = Math.Round(Math.Max(48, width));

        view.WidthRequest = safeWidth;
        // Setting the minimum as well keeps the layout from shrinking the view below the requested
        // width.
        view.MinimumWidthRequest = safeWidth;
        view.HorizontalOptions = LayoutOptions.Fill;
    }

    /// <summary>
    /// Builds the matrix cell in code: a vertical stack holding an image and five labels, each
    /// bound by property name to an AaoMatrixCellPresentation. The stack's semantic description is
    /// bound to AccessibleLabel so the cell is announced as one unit. Being static, it uses no view
    /// state.
    /// </summary>
    private static DataTemplate CreateAaoMatrixCellTemplate()
    {
        return new DataTemplate(() =>
        {
            VerticalStackLayout cell = new VerticalStackLayout();
            cell.SetBinding(SemanticProperties.DescriptionProperty, nameof(AaoMatrixCellPresentation.AccessibleLabel));

            Image vehicleImage = new Image();
            vehicleImage.SetBinding(Image.SourceProperty, nameof(AaoMatrixCellPresentation.VehicleImage));

            Label clearNameLabel = new Label();
            clearNameLabel.SetBinding(Label.TextProperty, nameof(AaoMatrixCellPresentation.VehicleClearName));

            Label vehicleTextLabel = new Label();
            vehicleTextLabel.SetBinding(Label.TextProperty, nameof(AaoMatrixCellPresentation.VehicleText));

            Label strengthLabel = new Label();
            strengthLabel.SetBinding(Label.TextProperty, nameof(AaoMatrixCellPresentation.Strength));

            Label qualificationsLabel = new Label();
            qualificationsLabel.SetBinding(Label.TextProperty, nameof(AaoMatrixCellPresentation.Qualifications));

            Label markerLabel = new Label();
            markerLabel.SetBinding(Label.TextProperty, nameof(AaoMatrixCellPresentation.Marker));

            cell.Children.Add(vehicleImage);
            cell.Children.Add(clearNameLabel);
            cell.Children.Add(vehicleTextLabel);
            cell.Children.Add(strengthLabel);
            cell.Children.Add(qualificationsLabel);
            cell.Children.Add(markerLabel);

            return cell;
        });
    }
}
