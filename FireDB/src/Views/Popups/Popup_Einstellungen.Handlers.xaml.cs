/*
 * Event handlers for a settings popup: one assigns an organization responsibility by letting the
 * user pick a member in a search popup, one loads branding asset previews from the API, and the
 * rest forward button clicks to detail and test routines. After a successful assignment, the
 * shared organization field is fetched again and both the organization and overview sections are
 * repopulated.
 */
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using FireDB.KIAvatar;
using FireDB.Shared.DTOs.Platform;
using Microsoft.Maui.Controls;

namespace FireDB.Views.Popups;

public partial class Popup_Einstellungen : Popup<bool>
{
    private async void SelectLogo_Clicked(object sender, EventArgs e)
    {
        var type = (sender as Button)?.CommandParameter as string;
        if (type is null || organization is null)
            return;

        // First requires a role whose RoleId equals the button's parameter and throws if none
        // matches.
        var role = organization.AvailableCityRoles.First(candidate => candidate.RoleId == type);
        // Falls back to the first application window's page when the popup has no window of its
        // own.
        var page = Window?.Page ?? Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page is null)
            return;

        var result = await page.ShowPopupAsync<QuavivelMemberLookupDto>(
            new OrganizationMemberSearchPopup(organizationApiClient, role.DisplayName));
        // Tapping outside the popup or getting no member leaves everything unchanged.
        if (result.WasDismissedByTappingOutsideOfPopup || result.Result is not { } member)
            return;

        try
        {
            var existing = organization.Responsibilities.FirstOrDefault(responsibility => responsibility.ResponsibilityType == type);
            // Passes the current responsibility's revision, or null when this type has none yet.
            await organizationApiClient.SetResponsibilityAsync(type, member.MemberId, existing?.Revision);
            organization = await organizationApiClient.GetAsync();
            PopulateOrganization();
            PopulateOverview();
            StatusLabel.Text = $"{role.DisplayName} wurde zugewiesen.";
        }
        catch (Exception exception)
        {
            // A failure while assigning or reloading is shown in the status label.
            StatusLabel.Text = exception.Message;
        }
    }

    private async Task LoadAssetAsync(string type, Image preview, Label metadataLabel)
    {
        var asset = settings?.BrandingAssets.FirstOrDefault(candidate => candidate.AssetType == type);
        if (asset is null)
        {
            // A missing print logo shows the organization logo preview, and any other missing type
            // clears its preview.
            preview.Source = type == "organization_logo_print" ? LogoPreview.Source : null;
            metadataLabel.Text = type == "organization_logo_print" ? "Nicht gesetzt · Organisationslogo wird verwendet" : "Nicht konfiguriert";
            return;
        }

        metadataLabel.Text = Metadata(asset);
        using var response = await apiClient.DownloadAssetAsync(type);
        // A non-success status throws after the metadata label has already been set.
        response.EnsureSuccessStatusCode();
        var bytes = await response.Content.ReadAsByteArrayAsync();
        // The bytes are read once, and each time the stream is requested it gets a fresh
        // MemoryStream over them.
        preview.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
    }

    private async void ShowCandidateDetails_Clicked(object sender, EventArgs e) => await ShowCandidateDetailsAsync((sender as Button)?.CommandParameter?.ToString());

    private async void mailTestbutton_Clicked(object sender, EventArgs e) => await RunTestAsync(apiClient.TestMailAsync, MailTestStateLabel);
    private async void PlatformTestButton_Clicked(object sender, EventArgs e) => await RunTestAsync(apiClient.TestPlatformAsync, PlatformTestStateLabel);
}
