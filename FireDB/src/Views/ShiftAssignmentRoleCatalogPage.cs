/*
 * Lets a user holding the "firedb.shiftplanning.manage" permission list, create, edit and delete
 * the assignment roles of one active shift calendar. On load it checks access, fetches the active
 * calendars, selects the first one and loads that calendar's roles. The left column lists the
 * roles and the right column holds an editor for the selected or new role. Server work runs
 * through `RunAsync`, which allows one action at a time via `busy` and turns failures into alerts.
 * After each change, `RenderList` and `RenderEditor` rebuild both columns from the shared `roles`,
 * `selected` and `creating` state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FireDB.Views;

public sealed class ShiftAssignmentRoleCatalogPage : ContentPage
{
	private readonly Services.ShiftPlanning.IShiftPlanningApiClient api;
	private readonly Services.IAccessContextService access;
	/// <summary>
	/// Every API call is passed this token. `OnDisappearing` cancels it once the page has left the
	/// modal stack, and after that `RunAsync` starts nothing.
	/// </summary>
	private readonly CancellationTokenSource lifetime = new();
	private readonly Picker calendarPicker = new Picker { Title = "Kalender auswählen", HeightRequest = 48, AutomationId = "ShiftRoles_Calendar" };
	private readonly VerticalStackLayout list = new VerticalStackLayout { Spacing = 8 };
	private readonly VerticalStackLayout editor = new VerticalStackLayout { Spacing = 10 };
	private readonly Label message = new Label { FontSize = 13 };
	private readonly Label roleCountLabel = new Label { FontSize = 18, FontAttributes = FontAttributes.Bold };
	private IReadOnlyList<Shared.ShiftPlanning.ShiftCalendarSummary> calendars = Array.Empty<Shared.ShiftPlanning.ShiftCalendarSummary>();
	private IReadOnlyList<Shared.ShiftPlanning.ShiftAssignmentRoleSummary> roles = Array.Empty<Shared.ShiftPlanning.ShiftAssignmentRoleSummary>();
	/// <summary>
	/// The role shown in the editor. When this is null and `creating` is false, the editor only
	/// shows a prompt to pick a role.
	/// </summary>
	private Shared.ShiftPlanning.ShiftAssignmentRoleSummary? selected;
	private bool creating;
	/// <summary>
	/// Set only by `RunAsync` for the whole action. A second `RunAsync` call while it is set
	/// returns at once, so clicks during a load are dropped rather than queued.
	/// </summary>
	private bool busy;
	/// <summary>
	/// Set when a picker change arrives while `busy` is set. `LoadRolesCoreAsync` clears it, so an
	/// action that reloads the roles itself also absorbs a pending picker change.
	/// </summary>
	private bool reloadPending;

	public ShiftAssignmentRoleCatalogPage(Services.ShiftPlanning.IShiftPlanningApiClient api, Services.IAccessContextService access)
	{
		this.api = api;
		this.access = access;
		Title = "Besetzungsrollen";
		SetDynamicResource(BackgroundColorProperty, "ShiftCatalogWorkspace");
		roleCountLabel.SetDynamicResource(Label.TextColorProperty, "ShiftCatalogText");
		message.SetDynamicResource(Label.TextColorProperty, "ShiftCatalogTextSecondary");
		calendarPicker.SetDynamicResource(BackgroundColorProperty, "ShiftCatalogInput");
		// The handler also fires during `LoadAsync`; while `busy` is set it only marks a reload,
		// which runs when the current action ends unless that action has reloaded the roles itself.
		calendarPicker.SelectedIndexChanged += async (_, _) => await LoadRolesAsync();
		Loaded += async (_, _) => await LoadAsync();
		access.Changed += AccessChanged;
		// Builds the layout once with empty data. The real data arrives later through the `Loaded`
		// handler.
		Render();
	}

	/// <summary>
	/// A null color binds the theme resource, so the label follows theme changes. A hex color is
	/// fixed through `Color.FromArgb` and stays the same under every theme.
	/// </summary>
	private Label Text(string value, double size = 13, bool bold = false, string? color = null)
	{
		var label = new Label { Text = value, FontSize = size, FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None };
		if (color is null) label.SetDynamicResource(Label.TextColorProperty, "ShiftCatalogText");
		else label.TextColor = Color.FromArgb(color);
		return label;
	}

	/// <summary>
	/// Every button routes its click through `RunAsync`, so even local actions such as "Neue Rolle"
	/// or "Verwerfen" do nothing while another action is running.
	/// </summary>
	private Button Action(string label, string id, Func<Task> action, bool primary = false)
	{
		var button = new Button
		{
			Text = label,
			AutomationId = id,
			HeightRequest = 42,
			Padding = new Thickness(14, 5),
			CornerRadius = 8,
			BorderWidth = 1,
			FontAttributes = FontAttributes.Bold
		};
		button.SetDynamicResource(BackgroundColorProperty, primary ? "ShiftCatalogPrimary" : "ShiftCatalogInput");
		button.SetDynamicResource(Button.BorderColorProperty, primary ? "ShiftCatalogPrimary" : "ShiftCatalogBorder");
		button.SetDynamicResource(Button.TextColorProperty, primary ? "ShiftCatalogPrimaryForeground" : "ShiftCatalogText");
		button.Clicked += async (_, _) => await RunAsync(action);
		return button;
	}

	/// <summary>
	/// An active card gets the primary stroke at thickness 2 plus the selection background.
	/// Otherwise `panel` chooses between the card and input backgrounds.
	/// </summary>
	private Border Card(View content, bool active = false, bool panel = false)
	{
		var card = new Border { Content = content, Padding = 14, StrokeThickness = active ? 2 : 1 };
		card.SetDynamicResource(Border.StrokeProperty, active ? "ShiftCatalogPrimary" : "ShiftCatalogBorderBrush");
		card.SetDynamicResource(BackgroundColorProperty, active ? "ShiftCatalogSelection" : panel ? "ShiftCatalogCard" : "ShiftCatalogInput");
		return card;
	}

	/// <summary>
	/// `list` and `editor` are long-lived fields placed into this tree once. Later updates only
	/// refill them, and the rest of the layout is never rebuilt.
	/// </summary>
	private void Render()
	{
		var header = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, Padding = new Thickness(24, 18, 24, 12) };
		header.Add(new VerticalStackLayout { Spacing = 2, Children = { Text("Besetzungsrollen", 26, true), Text("Funktionen für Mindestbesetzung und Schichtzuweisungen verwalten.", 14, color: "#64748B") } });
		header.Add(Action("＋  Neue Rolle", "ShiftRoles_Create", StartCreateAsync, true), 1, 0);

		var left = new VerticalStackLayout { Padding = 16, Spacing = 10 };
		left.Add(Text("Kalender", 12, true, "#64748B"));
		left.Add(calendarPicker);
		roleCountLabel.Text = $"Verfügbare Rollen · {roles.Count}";
		left.Add(roleCountLabel);
		left.Add(list);

		var workspace = new Grid { Padding = new Thickness(24, 0, 24, 18), ColumnSpacing = 16, ColumnDefinitions = { new ColumnDefinition(new GridLength(0.36, GridUnitType.Star)), new ColumnDefinition(new GridLength(0.64, GridUnitType.Star)) } };
		workspace.Add(Card(new ScrollView { Content = left }, panel: true), 0, 0);
		workspace.Add(Card(new ScrollView { Content = editor }, panel: true), 1, 0);

		var root = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };
		root.Add(header, 0, 0);
		root.Add(workspace, 0, 1);
		message.Margin = new Thickness(24, 0, 24, 10);
		root.Add(message, 0, 2);
		// Only the first navigation action is supplied, and it closes every modal page. The other
		// four are null.
		Content = ShiftPlanningChrome.Wrap(root, ShiftPlanningChrome.Section.AssignmentRoles, new ShiftPlanningChrome.NavigationActions(ReturnToPlannerAsync, null, null, null, null));
		RenderList();
		RenderEditor();
	}

	private void RenderList()
	{
		roleCountLabel.Text = $"Verfügbare Rollen · {roles.Count}";
		list.Clear();
		if (calendarPicker.SelectedItem is null) { list.Add(Text("Bitte einen Kalender auswählen.", 13, false, "#64748B")); return; }
		if (roles.Count == 0) { list.Add(Text("Für diesen Kalender sind noch keine Besetzungsrollen angelegt.", 13, false, "#64748B")); return; }
		// Sorted by `SortOrder`, then by name. For example, (1,"B"), (1,"A"), (0,"C") are shown as
		// C, A, B.
		foreach (var item in roles.OrderBy(x => x.SortOrder).ThenBy(x => x.DisplayName))
		{
			var content = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
			content.Add(new VerticalStackLayout { Spacing = 2, Children = { Text(item.DisplayName, 14, true), Text($"{item.Code} · {(item.IsActive ? "Aktiv" : "Inaktiv")}", 11, false, item.IsActive ? "#15803D" : "#64748B") } });
			content.Add(Text("›", 20, true, "#64748B"), 1, 0);
			// A card is highlighted only when its id matches `selected` and no new role is being
			// created.
			var row = Card(content, selected?.AssignmentRoleId == item.AssignmentRoleId && !creating);
			var tap = new TapGestureRecognizer();
			// A tap changes the selection locally, without `RunAsync` or any server call.
			tap.Tapped += (_, _) => { selected = item; creating = false; RenderList(); RenderEditor(); };
			row.GestureRecognizers.Add(tap);
			list.Add(row);
		}
	}

	/// <summary>
	/// Chooses one of three states: no calendar selected, no role selected, or a form for the role
	/// being created or edited.
	/// </summary>
	private void RenderEditor()
	{
		editor.Clear(); editor.Padding = 18;
		if (calendarPicker.SelectedItem is null)
		{
			editor.Add(Text("Besetzungsrolle bearbeiten", 21, true));
			editor.Add(Text("Wählen Sie zuerst einen Kalender aus.", 13, false, "#64748B"));
			return;
		}
		if (selected is null && !creating)
		{
			editor.Add(Text("Besetzungsrolle bearbeiten", 21, true));
			editor.Add(Text("Wählen Sie links eine Rolle aus oder legen Sie eine neue an.", 13, false, "#64748B"));
			return;
		}

		var current = creating ? null : selected;
		editor.Add(Text(current is null ? "Neue Besetzungsrolle anlegen" : "Besetzungsrolle bearbeiten", 21, true));
		var name = Field("Bezeichnung *", "ShiftRoles_Name", current?.DisplayName);
		var code = Field("Eindeutiger Code *", "ShiftRoles_Code", current?.Code);
		var description = Field("Beschreibung", "ShiftRoles_Description", current?.Description);
		// A new role defaults its sort order to the current role count. With three roles it gets
		// 3.
		var order = Field("Sortierung", "ShiftRoles_Order", (current?.SortOrder ?? roles.Count).ToString(), numeric: true);

		var buttons = new HorizontalStackLayout { Spacing = 10, HorizontalOptions = LayoutOptions.End };
		// The delete button captures `current` here, so it deletes the role the form was built
		// for.
		if (current is not null) buttons.Add(Action("Rolle löschen", "ShiftRoles_Delete", () => DeleteAsync(current)));
		buttons.Add(Action("Verwerfen", "ShiftRoles_Discard", DiscardAsync));
		buttons.Add(Action(current is null ? "Rolle anlegen" : "Änderungen speichern", "ShiftRoles_Save", async () =>
		{
			if (calendarPicker.SelectedItem is not Shared.ShiftPlanning.ShiftCalendarSummary calendar) return;
			// Name and code must contain something other than whitespace. Both are trimmed before
			// they are sent.
			if (string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrWhiteSpace(code.Text)) { await DisplayAlert("Besetzungsrolle", "Bezeichnung und eindeutiger Code sind erforderlich.", "OK"); return; }
			// Inputs such as "-1", "abc" or an empty field are rejected before any server call is
			// made.
			if (!int.TryParse(order.Text, out var sortOrder) || sortOrder < 0) { await DisplayAlert("Besetzungsrolle", "Die Sortierung muss eine Zahl ab 0 sein.", "OK"); return; }
			// A description that is empty or only whitespace is sent as null, not as an empty
			// string.
			var write = new Shared.ShiftPlanning.ShiftAssignmentRoleWrite(code.Text.Trim(), name.Text.Trim(), Empty(description.Text), sortOrder, null);
			// A create posts to the calendar. An update also passes the role id and the `Version`
			// loaded with it.
			var saved = current is null
				? await api.CreateRoleAsync(calendar.CalendarId, write, lifetime.Token)
				: await api.UpdateRoleAsync(calendar.CalendarId, current.AssignmentRoleId, write, current.Version, lifetime.Token);
			// This runs inside `RunAsync`, so it must call `LoadRolesCoreAsync`; `LoadRolesAsync`
			// would only be deferred while `busy` is set. Reloading with the saved id keeps the saved
			// role selected in the refreshed list.
			selected = saved; creating = false; await LoadRolesCoreAsync(selected.AssignmentRoleId); message.Text = "Änderungen wurden gespeichert.";
		}, true));
		editor.Add(buttons);
	}

	private Entry Field(string label, string id, string? value, bool numeric = false)
	{
		// Both the label and the entry are appended to `editor` as a side effect. The order of the
		// `Field` calls is therefore the order of the form on screen.
		editor.Add(Text(label, 12, true));
		var entry = new Entry { Text = value ?? string.Empty, AutomationId = id, HeightRequest = 44, Keyboard = numeric ? Keyboard.Numeric : Keyboard.Default };
		entry.SetDynamicResource(BackgroundColorProperty, "ShiftCatalogInput");
		editor.Add(entry);
		return entry;
	}

	private static string? Empty(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

	private async Task LoadAsync()
	{
		// Without the permission the page closes at once and loads nothing.
		if (!access.CanAccess("firedb.shiftplanning.manage")) { await ReturnToPlannerAsync(); return; }
		await RunAsync(async () =>
		{
			calendars = (await api.GetCalendarsAsync(false, lifetime.Token)).Where(x => x.IsActive).ToList();
			// The picker gets its own copy of the list.
			calendarPicker.ItemsSource = calendars.ToList();
			calendarPicker.ItemDisplayBinding = new Binding(nameof(Shared.ShiftPlanning.ShiftCalendarSummary.Name));
			// Setting `SelectedIndex` raises `SelectedIndexChanged`, but `LoadRolesAsync` is then
			// deferred because `busy` is still set. This is why the roles are loaded directly here
			// through `LoadRolesCoreAsync`.
			calendarPicker.SelectedIndex = calendars.Count == 0 ? -1 : 0;
			// With no calendars, the roles and the selection are reset by hand. With a selection
			// of -1, `LoadRolesCoreAsync` would return without changing anything.
			if (calendars.Count == 0) { roles = Array.Empty<Shared.ShiftPlanning.ShiftAssignmentRoleSummary>(); selected = null; RenderList(); RenderEditor(); }
			else await LoadRolesCoreAsync();
		});
	}

	private async Task LoadRolesAsync(Guid? selectId = null)
	{
		// With no calendar selected, the roles are cleared right away, even while `busy` is set.
		if (calendarPicker.SelectedItem is not Shared.ShiftPlanning.ShiftCalendarSummary)
		{
			roles = Array.Empty<Shared.ShiftPlanning.ShiftAssignmentRoleSummary>(); selected = null; RenderList(); RenderEditor(); return;
		}
		// While `busy` is set, the reload is only recorded. The `finally` block of `RunAsync` runs
		// it when the current action ends.
		if (busy) { reloadPending = true; return; }
		await RunAsync(() => LoadRolesCoreAsync(selectId));
	}

	private async Task LoadRolesCoreAsync(Guid? selectId = null)
	{
		// Clearing the flag first means that any reload, whether direct or deferred, covers a
		// picker change that arrived during the action.
		reloadPending = false;
		if (calendarPicker.SelectedItem is not Shared.ShiftPlanning.ShiftCalendarSummary calendar) return;
		roles = await api.GetAssignmentRolesAsync(calendar.CalendarId, lifetime.Token);
		// If `selectId` is not found in the new list, `selected` becomes null and the editor shows
		// its prompt.
		selected = selectId is null ? roles.FirstOrDefault() : roles.FirstOrDefault(x => x.AssignmentRoleId == selectId);
		creating = false;
		RenderList();
		RenderEditor();
	}

	private Task StartCreateAsync()
	{
		// Creating needs a calendar, because the new role is saved into the selected one.
		if (calendarPicker.SelectedItem is null) return DisplayAlert("Besetzungsrolle", "Wählen Sie zuerst einen Kalender aus.", "OK");
		creating = true;
		selected = null;
		RenderList();
		RenderEditor();
		return Task.CompletedTask;
	}

	private Task DiscardAsync()
	{
		// Looks the selection up again in `roles`, so any typed edits are dropped. In create mode
		// `selected` is null, no id matches, and the first role is shown instead.
		creating = false; selected = roles.FirstOrDefault(x => x.AssignmentRoleId == selected?.AssignmentRoleId) ?? roles.FirstOrDefault(); RenderList(); RenderEditor(); return Task.CompletedTask;
	}

	private async Task DeleteAsync(Shared.ShiftPlanning.ShiftAssignmentRoleSummary item)
	{
		if (calendarPicker.SelectedItem is not Shared.ShiftPlanning.ShiftCalendarSummary calendar) return;
		// Declining the confirmation returns without any server call.
		if (!await DisplayAlert("Besetzungsrolle löschen", item.DisplayName + " wirklich löschen?", "Löschen", "Abbrechen")) return;
		await api.DeleteRoleAsync(calendar.CalendarId, item.AssignmentRoleId, item.Version, lifetime.Token);
		// Reloads without an id, so the first remaining role becomes selected.
		selected = null; await LoadRolesCoreAsync(); message.Text = "Die Besetzungsrolle wurde gelöscht.";
	}

	private async Task RunAsync(Func<Task> action)
	{
		// Does nothing if an action is already running or the page has been torn down.
		if (busy || lifetime.IsCancellationRequested) return;
		busy = true;
		try { await action(); }
		catch (OperationCanceledException) { }
		catch (Shared.ShiftPlanning.ShiftPlanningApiException error)
		{
			// Only the "assignment_role_in_use" reason code gets a specific message. Every other
			// code is shown in parentheses inside a generic message.
			var text = error.ReasonCode == "assignment_role_in_use" ? "Die Rolle wird noch als Mindestfunktion verwendet. Entfernen Sie sie zuerst aus den betroffenen Schichttypen." : $"Die Aktion konnte nicht ausgeführt werden ({error.ReasonCode}).";
			await DisplayAlert("Besetzungsrollen", text, "OK");
		}
		catch (Exception error) { await DisplayAlert("Besetzungsrollen", error.Message, "OK"); }
		finally
		{
			busy = false;
			// Runs a reload that was deferred while `busy` was set. `busy` is already cleared
			// here, so `LoadRolesAsync` can start a new `RunAsync`.
			if (reloadPending) { reloadPending = false; await LoadRolesAsync(); }
		}
	}

	/// <summary>
	/// Pops modal pages until none is left, whichever pages are above or below this one.
	/// </summary>
	private async Task ReturnToPlannerAsync() { while (Navigation.ModalStack.Count > 0) await Navigation.PopModalAsync(); }

	private async void AccessChanged(object? sender, EventArgs e)
	{
		// The access event may be raised off the UI thread, so the navigation is marshalled to the
		// main thread.
		if (!access.CanAccess("firedb.shiftplanning.manage")) await MainThread.InvokeOnMainThreadAsync(ReturnToPlannerAsync);
	}

	protected override void OnDisappearing()
	{
		base.OnDisappearing();
		// While this page is still on the modal stack, for example with another modal pushed on
		// top, it stays subscribed and keeps its token. Only once it has left the stack is the
		// token cancelled and the handler removed.
		if (!Navigation.ModalStack.Contains(this)) { lifetime.Cancel(); access.Changed -= AccessChanged; }
	}
}
