/*
 * Modal page that collects a binding offer deadline, as a local date and time, and a contact
 * person picked from the given member list. ShowAsync builds the page, pushes it inside a
 * NavigationPage and awaits a TaskCompletionSource. That source yields null when the user cancels
 * or presses back, and a result when AcceptAsync passes its checks. AcceptAsync requires a future
 * time and a chosen contact before it closes. CloseAsync uses the closing flag so only the first
 * close pops the page and sets the result.
 */
using FireDB.PIM.Controls;
using FireDB.Shared.DTOs.Procurement;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FireDB.PIM.Views;

internal sealed class SolicitationDeadlineDialog : ContentPage
{
  /// <summary>
  /// Resolves the task awaited by ShowAsync; null means the dialog was dismissed without a result.
  /// </summary>
  private readonly TaskCompletionSource<SolicitationDeadlineContactResult?> completion =
    new();

  private readonly DatePicker date;
  private readonly TimePicker time;

  private readonly IReadOnlyList<ProcurementMemberCatalogItemDto>
    members;

  private readonly Label contactLabel;
  private ProcurementMemberCatalogItemDto? contact;

  private bool closing;

  private SolicitationDeadlineDialog(
    DateTimeOffset? current,
    IReadOnlyList<ProcurementMemberCatalogItemDto> members,
    Guid? currentContactId)
  {
    Title = "Angebotsfrist festlegen";
    BackgroundColor = Color.FromArgb("#66000000");

    // With no existing deadline the default is two weeks from now; converting to local time makes
    // a 10:00 UTC deadline show as 12:00 on a +02:00 workstation.
    var actual = (current ?? DateTimeOffset.Now.AddDays(14))
      .ToLocalTime();

    // MinimumDate blocks earlier days only; a past time on today's date is caught in AcceptAsync.
    date = new DatePicker
    {
      Date = actual.Date,
      Format = "dd.MM.yyyy",
      MinimumDate = DateTime.Today,
      BackgroundColor = Colors.White,
      HorizontalOptions = LayoutOptions.Fill
    };

    time = new TimePicker
    {
      Time = actual.TimeOfDay,
      Format = "HH:mm",
      BackgroundColor = Colors.White,
      HorizontalOptions = LayoutOptions.Fill
    };

    this.members = members;

    // Preselects the member whose Id matches; a null or unknown id leaves no contact chosen.
    contact = members.FirstOrDefault(x =>
      x.Id == currentContactId);

    contactLabel = new Label
    {
      Text = ContactText(),
      FontAttributes = FontAttributes.Bold
    };

    var zone = TimeZoneInfo.Local;

    var period = new InventorySection(
      "Verbindliche Angebotsfrist",
      "Bis zu diesem Zeitpunkt müssen Angebote eingegangen sein. "
      + "Datum und Uhrzeit werden in der lokalen Zeitzone der "
      + "FireDB-Arbeitsstation erfasst.");

    // The offset shown is the current one and can differ from the deadline's offset when daylight
    // saving changes in between.
    period.Fields.Add(new InventoryFieldDisplay(
      "Zeitzone",
      $"{zone.DisplayName} · {DateTimeOffset.Now:zzz}"));

    var dateStack = new VerticalStackLayout { Spacing = 6 };
    dateStack.Children.Add(new Label
    {
      Text = "Datum",
      FontAttributes = FontAttributes.Bold
    });

    dateStack.Children.Add(date);

    var timeStack = new VerticalStackLayout { Spacing = 6 };
    timeStack.Children.Add(new Label
    {
      Text = "Uhrzeit",
      FontAttributes = FontAttributes.Bold
    });

    timeStack.Children.Add(time);
    // dateStack keeps the default column 0, so date and time sit side by side.
    Grid.SetColumn(timeStack, 1);

    var dateTime = new Grid
    {
      ColumnDefinitions =
      {
        new ColumnDefinition(GridLength.Star),
        new ColumnDefinition(GridLength.Star)
      },
      ColumnSpacing = 16
    };

    dateTime.Children.Add(dateStack);
    dateTime.Children.Add(timeStack);

    var contactSection = new InventorySection(
      "Kontakt für Rückfragen",
      "Die Kontaktperson wird aus der zentralen QUAVIVEL-Mitgliederverwaltung "
      + "übernommen. Name, Telefonnummer und E-Mail werden nachvollziehbar "
      + "im Ausschreibungsstand gespeichert.");

    contactSection.Fields.Add(contactLabel);

    var select = InventoryVisual.Action(
      "Kontaktperson auswählen", true);

    select.Clicked += async (_, _) =>
    {
      var selected = await SearchSelectionPage<ProcurementMemberCatalogItemDto>
        .SelectAsync(
          this,
          "Kontaktperson auswählen",
          members,
          x => x.PickerLabel,
          true);

      // A dismissed picker returns null and keeps the previous contact and label.
      if (selected is null)
      {
        return;
      }

      contact = selected;
      contactLabel.Text = ContactText();
    };

    contactSection.Fields.Add(select);

    var cancel = InventoryVisual.Action(
      "Abbrechen",
      false);

    cancel.Clicked += async (_, _) =>
      await CloseAsync(null);

    var accept = InventoryVisual.Action(
      "Angebotsfrist übernehmen",
      true);

    accept.Clicked += async (_, _) => await AcceptAsync();

    // Fixed 76-unit header and 70-unit button bar, with the scrollable body taking the rest.
    var root = new Grid
    {
      RowDefinitions =
      {
        new RowDefinition(new GridLength(76)),
        new RowDefinition(GridLength.Star),
        new RowDefinition(new GridLength(70))
      },
      MaximumWidthRequest = 900,
      MaximumHeightRequest = 560,
      BackgroundColor = Color.FromArgb("#FFE0AA")
    };

    root.Children.Add(new Border
    {
      Padding = 16,

      Content = new VerticalStackLayout
      {
        Children =
        {
          new Label
          {
            Text = "Angebotsfrist festlegen",
            FontSize = 22,
            FontAttributes = FontAttributes.Bold
          },

          new Label
          {
            Text = "Verbindlicher Termin für den Eingang der Angebote"
          }
        }
      }
    }.AtRow(0));

    root.Children.Add(new ScrollView
    {
      Content = new VerticalStackLayout
      {
        Padding = 18,
        Spacing = 18,

        Children =
        {
          period,
          dateTime,
          contactSection
        }
      }
    }.AtRow(1));

    root.Children.Add(new Border
    {
      BackgroundColor = Colors.White,
      Padding = 10,

      Content = new HorizontalStackLayout
      {
        HorizontalOptions = LayoutOptions.End,
        Spacing = 10,

        Children = { cancel, accept }
      }
    }.AtRow(2));

    var overlay = root;

    Content = new Grid
    {
      Padding = 24,
      Children = { overlay }
    };
  }

  public static async Task<SolicitationDeadlineContactResult?>
    ShowAsync(
      Page owner,
      DateTimeOffset? current,
      IReadOnlyList<ProcurementMemberCatalogItemDto> members,
      Guid? currentContactId = null)
  {
    var dialog = new SolicitationDeadlineDialog(
      current,
      members,
      currentContactId);

    // The NavigationPage wrapper supplies a title bar; the await on completion below lasts until
    // CloseAsync runs.
    await owner.Navigation.PushModalAsync(
      new NavigationPage(dialog));
    return await dialog.completion.Task;
  }

  private async Task AcceptAsync()
  {
    // Unspecified kind makes the combined value a plain wall-clock time, so its offset comes from
    // the local zone below.
    var local = DateTime.SpecifyKind(
      date.Date!.Value.Date + time.Time!.Value,
      DateTimeKind.Unspecified);

    // Compared against local now; a deadline equal to now is rejected too.
    if (local <= DateTime.Now)
    {
      await DisplayAlert(
        "Ungültige Angebotsfrist",
        "Die Angebotsfrist muss in der Zukunft liegen.",
        "OK");

      return;
    }

    // The offset is taken for the deadline's own date, so a summer date picked in winter under
    // Central European time gets +02:00, not +01:00.
    var offset = TimeZoneInfo.Local.GetUtcOffset(local);

    if (contact is null)
    {
      await DisplayAlert(
        "Kontakt fehlt",
        "Wählen Sie eine verantwortliche Kontaktperson aus der "
        + "QUAVIVEL-Mitgliederverwaltung aus.",
        "OK");

      return;
    }

    await CloseAsync(new SolicitationDeadlineContactResult(
      new DateTimeOffset(local, offset),
      contact));
  }

  private string ContactText()
  {
    // Joins the non-blank parts only, e.g. a contact without a phone shows as "Name · mail".
    return contact is null
      ? "Noch keine Kontaktperson ausgewählt"
      : string.Join(
          " · ",
          new[]
          {
            contact.Name,
            contact.Phone,
            contact.Email
          }.Where(x => !string.IsNullOrWhiteSpace(x)));
  }

  private async Task CloseAsync(
    SolicitationDeadlineContactResult? result)
  {
    // Guards against repeated button clicks or a back press after a close has started, which would
    // otherwise pop the page twice.
    if (closing)
    {
      return;
    }

    closing = true;
    // The page is popped before the result is set, so the awaiting caller resumes with the dialog
    // already gone.
    await Navigation.PopModalAsync();
    completion.TrySetResult(result);
  }

  protected override bool OnBackButtonPressed()
  {
    // Back is handled as cancel; returning true stops the default navigation so the page is popped
    // only through CloseAsync.
    _ = CloseAsync(null);
    return true;
  }
}
