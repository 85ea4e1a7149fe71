/*
 * Shows the function areas available to the signed-in user's role, loading them from the
 * access-control API when the view loads and again on Reload. LoadAsync switches the view to a
 * loading state and then shows a sorted list, an empty panel or an error panel. Clicking or
 * tapping an item passes its TargetId to the MainPage.
 */
using FireDB.Client.Api;
using FireDB.Helpers;
using FireDB.Shared.DTOs.Platform;
using System.Net.Http;

namespace FireDB.Views;

public partial class View_Funktionsbereich : ContentView
{
    private readonly MainPage _mainPage;
    private readonly AccessControlApiClient _api;

    public View_Funktionsbereich(MainPage mainPage, params object[] a)
    {
        InitializeComponent();
        _mainPage = mainPage;
        _api = ServiceHelper.GetRequiredService<AccessControlApiClient>();
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Every result panel is hidden first, so after the call only one of list, empty or error
        // is visible.
        LoadingIndicator.IsVisible = true;
        LoadingIndicator.IsRunning = true;
        EmptyPanel.IsVisible = false;
        ItemsScroll.IsVisible = false;
        ErrorPanel.IsVisible = false;

        try
        {
            // A null response becomes an HttpRequestException, so it shows the same error panel as
            // a failed request.
            var response = await _api.GetFunctionAreaMeAsync() ?? throw new HttpRequestException("Leere Funktionsbereich-Antwort.");
            RoleLabel.Text = "Für Ihre Rolle verfügbare Funktionen · " + response.Role;
            ItemsHost.BindingContext = response.Items.OrderBy(x => x.SortOrder).ToList();
            EmptyPanel.IsVisible = response.Items.Count == 0;
            ItemsScroll.IsVisible = response.Items.Count > 0;
        }
        catch (System.UnauthorizedAccessException)
        {
            ErrorPanel.IsVisible = true;
        }
        catch (HttpRequestException)
        {
            ErrorPanel.IsVisible = true;
        }
        finally
        {
            // Runs on success and on both caught failures, so the spinner always stops there.
            LoadingIndicator.IsRunning = false;
            LoadingIndicator.IsVisible = false;
        }
    }

    private async void Reload_Clicked(object sender, EventArgs e)
    {
        await LoadAsync();
    }

    private void Function_Clicked(object sender, EventArgs e)
    {
        // Only ImageButton senders carrying a FunctionAreaAssignmentDto trigger navigation; others
        // are ignored.
        if (sender is ImageButton { CommandParameter: FunctionAreaAssignmentDto item })
            _mainPage.OpenFunctionAreaTarget(item.TargetId);
    }

    private void Function_Tapped(object sender, TappedEventArgs e)
    {
        if (e.Parameter is not FunctionAreaAssignmentDto item)
            return;

        _mainPage.OpenFunctionAreaTarget(item.TargetId);
    }
}
