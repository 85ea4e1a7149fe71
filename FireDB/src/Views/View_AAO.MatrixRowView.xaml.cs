using FireDB.ViewModels.Aao;
using Microsoft.Maui.Controls;
#if WINDOWS
using WinRT;
#endif

namespace FireDB.Views;

public partial class View_AAO : ContentView
{
    private static View CreateMatrixRowView()
    {
        var damageLabel = new Label();
        // Each label binds against the row presentation, so the view's BindingContext must be an
        // AaoMatrixRowPresentation.
        damageLabel.SetBinding(Label.TextProperty, static (AaoMatrixRowPresentation row) => row.DamageText);

        var categoryLabel = new Label();
        categoryLabel.SetBinding(Label.TextProperty, static (AaoMatrixRowPresentation row) => row.CategoryText);

        var timeLabel = new Label();
        timeLabel.SetBinding(Label.TextProperty, static (AaoMatrixRowPresentation row) => row.TimeText);

        var cellsLayout = new HorizontalStackLayout();
        // The cells layout has only ItemsSource bound, with no item template set here.
        cellsLayout.SetBinding(BindableLayout.ItemsSourceProperty, static (AaoMatrixRowPresentation row) => row.Cells);

        // Child order sets the columns left to right: damage, category, time, then the unit cells.
        return new HorizontalStackLayout
        {
            damageLabel,
            categoryLabel,
            timeLabel,
            cellsLayout
        };
    }
}
