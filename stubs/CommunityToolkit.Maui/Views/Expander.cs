// Stand-in for CommunityToolkit.Maui (not served here): a header that shows or hides its content
// when tapped; the content is built from ContentTemplate on first expand.
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui.Views;

public class Expander : ContentView
{
    public static readonly BindableProperty HeaderProperty =
        BindableProperty.Create(nameof(Header), typeof(View), typeof(Expander), propertyChanged: (b, _, _) => ((Expander)b).Build());

    public static readonly BindableProperty ContentTemplateProperty =
        BindableProperty.Create(nameof(ContentTemplate), typeof(DataTemplate), typeof(Expander), propertyChanged: (b, _, _) => ((Expander)b).Build());

    public static readonly BindableProperty IsExpandedProperty =
        BindableProperty.Create(nameof(IsExpanded), typeof(bool), typeof(Expander), false, BindingMode.TwoWay, propertyChanged: (b, _, _) => ((Expander)b).Build());

    private readonly VerticalStackLayout layout = new();
    private View? body;

    public Expander()
    {
        base.Content = layout;
        // The tap recognizer sits on the whole stub expander, so a tap on the shown content also
        // collapses it; the toolkit's Expander toggles only on a tap on its header.
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => IsExpanded = !IsExpanded;
        GestureRecognizers.Add(tap);
    }

    public View? Header
    {
        get => (View?)GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public DataTemplate? ContentTemplate
    {
        get => (DataTemplate?)GetValue(ContentTemplateProperty);
        set => SetValue(ContentTemplateProperty, value);
    }

    public bool IsExpanded
    {
        get => (bool)GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    private void Build()
    {
        layout.Children.Clear();
        if (Header is not null)
            layout.Children.Add(Header);
        if (!IsExpanded || ContentTemplate is null)
            return;

        body ??= (View)ContentTemplate.CreateContent();
        layout.Children.Add(body);
    }
}
