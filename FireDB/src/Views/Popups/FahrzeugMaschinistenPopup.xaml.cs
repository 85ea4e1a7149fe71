/*
 * Provides a two-list member picker that returns the chosen machinist IDs. The constructor splits
 * the given members into an available list and a selected list, both sorted by display name.
 * Tapping a row in either list moves it to the other list and re-sorts that list. Save closes the
 * popup with the distinct selected IDs, and Cancel closes it with null.
 */
using CommunityToolkit.Maui.Views;
using FireDB.Models;
using System.Collections.ObjectModel;

namespace FireDB.Views.Popups;

public sealed record FahrzeugMaschinistenResult(List<string> MitgliedIds);

public partial class FahrzeugMaschinistenPopup : Popup<FahrzeugMaschinistenResult>
{
    public sealed class MemberPickVm
    {
        public string Id { get; }
        public string DisplayName { get; }
        public string DetailLine { get; }

        /// <summary>
        /// The name is shown surname first. If both name parts are blank, it falls back to the
        /// DTO's DisplayName, then to Id. DetailLine joins only the non-blank rank and department,
        /// so a lone department gives no separator.
        /// </summary>
        public MemberPickVm(QuavivelMemberSummaryDto m)
        {
            Id = (m.MitgliedId ?? "").Trim();

            var vn = (m.Vorname ?? "").Trim();
            var nn = (m.Nachname ?? "").Trim();

            DisplayName = (nn + " " + vn).Trim();
            if (string.IsNullOrWhiteSpace(DisplayName))
                DisplayName = string.IsNullOrWhiteSpace(m.DisplayName) ? Id : m.DisplayName;

            var dg = (m.Dienstgrad ?? "").Trim();
            var abt = (m.Abteilung ?? "").Trim();
            DetailLine = string.Join(" • ", new[] { dg, abt }.Where(x => !string.IsNullOrWhiteSpace(x)));
        }
    }

    public ObservableCollection<MemberPickVm> AvailableMembers { get; } = new();
    public ObservableCollection<MemberPickVm> SelectedMembers { get; } = new();

    public FahrzeugMaschinistenPopup(IEnumerable<QuavivelMemberSummaryDto> allMembers, IEnumerable<string> selectedMemberIds)
    {
        InitializeComponent();

        // Preselected IDs are trimmed and compared case-insensitively, so " ab1" selects a member
        // whose ID is "AB1".
        var selected = new HashSet<string>((selectedMemberIds ?? Enumerable.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim()),
            StringComparer.OrdinalIgnoreCase);

        // Members with a blank ID are dropped, and the list is sorted once so both collections
        // start in name order.
        var all = (allMembers ?? Enumerable.Empty<QuavivelMemberSummaryDto>())
            .Where(m => !string.IsNullOrWhiteSpace(m?.MitgliedId))
            .Select(m => new MemberPickVm(m))
            .OrderBy(x => x.DisplayName)
            .ToList();

        foreach (var m in all)
        {
            if (selected.Contains(m.Id)) SelectedMembers.Add(m);
            else AvailableMembers.Add(m);
        }

        // Binding to the popup itself lets the XAML reach both collections directly.
        BindingContext = this;
    }

    private void Left_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var item = e.CurrentSelection?.FirstOrDefault() as MemberPickVm;
        // A cleared selection arrives with no item, so there is nothing to move.
        if (item is null)
        {
            CvLeft.SelectedItem = null;
            return;
        }

        // links -> rechts
        if (AvailableMembers.Contains(item)) AvailableMembers.Remove(item);
        if (!SelectedMembers.Contains(item)) SelectedMembers.Add(item);

        Resort(SelectedMembers);
        // The selection is cleared so the list holds no highlighted row and the next tap counts as
        // a change.
        CvLeft.SelectedItem = null;
    }

    private void Right_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var item = e.CurrentSelection?.FirstOrDefault() as MemberPickVm;
        if (item is null)
        {
            CvRight.SelectedItem = null;
            return;
        }

        // rechts -> links
        if (SelectedMembers.Contains(item)) SelectedMembers.Remove(item);
        if (!AvailableMembers.Contains(item)) AvailableMembers.Add(item);

        Resort(AvailableMembers);
        CvRight.SelectedItem = null;
    }

    /// <summary>
    /// The collection is rebuilt in place because the properties are get-only and the views stay
    /// bound to the same instances.
    /// </summary>
    private static void Resort(ObservableCollection<MemberPickVm> col)
    {
        var tmp = col.OrderBy(x => x.DisplayName).ToList();
        col.Clear();
        foreach (var x in tmp) col.Add(x);
    }

    private void Cancel_Clicked(object sender, EventArgs e)
        => Dispatcher.Dispatch(async () => await CloseAsync(null));

    private void Save_Clicked(object sender, EventArgs e)
    {
        // Blank and duplicate IDs are removed, ignoring case, before the result is built.
        var ids = SelectedMembers
            .Select(x => x.Id)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var result = new FahrzeugMaschinistenResult(ids);
        Dispatcher.Dispatch(async () => await CloseAsync(result));
    }
}
