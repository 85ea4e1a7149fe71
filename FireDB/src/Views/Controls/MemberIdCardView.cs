/*
 * Draws a fixed-size yellow member ID card as a MAUI Border whose entire content is rebuilt by
 * Render each time the Member property or the binding context changes. Render takes the card data
 * from Member first and falls back to a MemberIdCardDto binding context. It then lays out a header
 * badge, a photo-and-name body and a bottom row of role icons in a three-row grid. The photo is
 * decoded from a base64 string, and missing or blank data shows placeholder text instead of
 * failing.
 */
using FireDB.Models;
using Microsoft.Maui.Controls.Shapes;

namespace FireDB.Views.Controls;

public sealed class MemberIdCardView : Border
{
    private static readonly Color CardYellow = Color.FromArgb("#FACC15");
    private static readonly Color CardBorder = Color.FromArgb("#92400E");
    private static readonly Color TextDark = Color.FromArgb("#111827");
    /// <summary>
    /// Top margin on the body row separates it from the header badge; the outer grid's RowSpacing
    /// is zero, so this margin is the only gap between them.
    /// </summary>
    private const double HeaderBodySpacing = 5;

    /// <summary>
    /// Any new value, including null, triggers a full Render, so setting Member replaces all of the
    /// card's child views.
    /// </summary>
    public static readonly BindableProperty MemberProperty = BindableProperty.Create(
        nameof(Member),
        typeof(MemberIdCardDto),
        typeof(MemberIdCardView),
        propertyChanged: (bindable, _, __) => ((MemberIdCardView)bindable).Render());

    public MemberIdCardDto Member
    {
        get => (MemberIdCardDto)GetValue(MemberProperty);
        set => SetValue(MemberProperty, value);
    }

    public MemberIdCardView()
    {
        WidthRequest = 330;
        HeightRequest = 187;
        Padding = new Thickness(8, 8, 8, 4);
        Margin = new Thickness(0, 0, 8, 8);
        Stroke = CardBorder;
        StrokeThickness = 1;
        BackgroundColor = CardYellow;
        StrokeShape = new RoundRectangle { CornerRadius = 7 };
        // Renders once up front, so the card shows its placeholders ("FWK", "-") before any data
        // is set.
        Render();
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        // Rebuilding here lets a card inside a template show its MemberIdCardDto binding context
        // even when Member itself is never bound.
        Render();
    }

    private void Render()
    {
        // Member takes precedence; if neither source is a MemberIdCardDto, m is null and every
        // field below falls back to its placeholder.
        var m = Member ?? BindingContext as MemberIdCardDto;

        var fwkLabel = new Label
        {
            Text = string.IsNullOrWhiteSpace(m?.fwk) ? "FWK" : m!.fwk,
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = TextDark,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.TailTruncation
        };

        var fwkBadge = new Border
        {
            BackgroundColor = Color.FromArgb("#FDE68A"),
            Stroke = CardBorder,
            StrokeThickness = 1,
            HeightRequest = 26,
            StrokeShape = new RoundRectangle { CornerRadius = 4 },
            Content = fwkLabel
        };

        var photo = new Image
        {
            WidthRequest = 76,
            HeightRequest = 92,
            Aspect = Aspect.AspectFill,
            BackgroundColor = Color.FromArgb("#FFF7ED"),
            Source = TryCreateImageSource(m?.profilbild_base64)
        };

        // Null or whitespace name parts are dropped before joining, so a lone surname gives no
        // stray space; if both are missing the label shows "-".
        var fullName = string.Join(" ", new[] { m?.vorname, m?.nachname }
            .Where(x => !string.IsNullOrWhiteSpace(x))).Trim();

        var nameLabel = new Label
        {
            Text = string.IsNullOrWhiteSpace(fullName) ? "-" : fullName,
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            TextColor = TextDark,
            LineBreakMode = LineBreakMode.TailTruncation
        };

        var brandschutzLabel = new Label
        {
            Text = m?.brandschutzerzieher == true ? "Brandschutzerzieher" : "",
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            TextColor = TextDark,
            LineBreakMode = LineBreakMode.TailTruncation
        };

        var info = new VerticalStackLayout
        {
            Spacing = 5,
            Children =
            {
                nameLabel,
                brandschutzLabel
            }
        };

        var body = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = 82 },
                new ColumnDefinition { Width = GridLength.Star }
            },
            ColumnSpacing = 10,
            VerticalOptions = LayoutOptions.Fill,
            Children =
            {
                photo
            }
        };
        // Only info needs a column set; photo stays in the default column 0.
        Grid.SetColumn(info, 1);
        body.Children.Add(info);

        var icons = BuildFunctionIcons(m);

        var content = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star },
                new RowDefinition { Height = GridLength.Auto }
            },
            RowSpacing = 0
        };

        // The badge gets no row, so it lands in row 0.
        content.Children.Add(fwkBadge);
        body.Margin = new Thickness(0, HeaderBodySpacing, 0, 0);
        Grid.SetRow(body, 1);
        content.Children.Add(body);
        Grid.SetRow(icons, 2);
        content.Children.Add(icons);
        Content = content;
    }

    private static View BuildFunctionIcons(MemberIdCardDto? member)
    {
        var icons = new HorizontalStackLayout
        {
            Spacing = 6,
            HorizontalOptions = LayoutOptions.End,
            HeightRequest = 52
        };

        // Icons are added in this fixed order and right-aligned; a member with no flags set gets
        // an empty row.
        AddIcon(icons, "helm_gf.png", member?.gruppenfuehrer == true);
        AddIcon(icons, "helm_zf.png", member?.zugfuehrer == true);
        AddIcon(icons, "maschinist_lf.png", member?.maschinist == true);
        AddIcon(icons, "maschinist_sonder.png", member?.maschinist_sonderfahrzeuge == true);
        return icons;
    }

    private static void AddIcon(HorizontalStackLayout host, string source, bool isVisible)
    {
        if (!isVisible)
        {
            return;
        }

        host.Children.Add(new Image
        {
            Source = source,
            WidthRequest = 49,
            HeightRequest = 49,
            Aspect = Aspect.AspectFit
        });
    }

    /// <summary>
    /// Blank or undecodable input returns null, because the catch swallows any exception, so the
    /// photo shows only its background color.
    /// </summary>
    private static ImageSource? TryCreateImageSource(string? base64)
    {
        if (string.IsNullOrWhiteSpace(base64))
        {
            return null;
        }

        try
        {
            var bytes = Convert.FromBase64String(base64);
            // The bytes are decoded once, and the factory wraps them in a new MemoryStream on
            // every call, so the image can be loaded again.
            return ImageSource.FromStream(() => new MemoryStream(bytes));
        }
        catch
        {
            return null;
        }
    }
}
