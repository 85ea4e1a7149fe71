/*
 * Fluent helpers that set a view's Grid column, row or column span attached property and return
 * the same view, so placement can be chained inline while building a layout.
 */
namespace FELIS.Module.Popups
{
    internal static class GridExtensions
    {
        public static T Column<T>(this T view, int column) where T : Microsoft.Maui.Controls.View
        {
            Microsoft.Maui.Controls.Grid.SetColumn(view, column);
            return view;
        }

        public static T Row<T>(this T view, int row) where T : Microsoft.Maui.Controls.View
        {
            Microsoft.Maui.Controls.Grid.SetRow(view, row);
            return view;
        }

        public static T ColumnSpan<T>(this T view, int columnSpan) where T : Microsoft.Maui.Controls.View
        {
            Microsoft.Maui.Controls.Grid.SetColumnSpan(view, columnSpan);
            return view;
        }
    }
}
