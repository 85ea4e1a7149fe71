/*
 * Fluent helpers that set a view's Grid row or column and return the same view, so placement can
 * be chained.
 */
using Microsoft.Maui.Controls;

namespace FELIS.Module.Popups;

public static class ViewExtensions
{
    public static T AssignGridRow<T>(this T view, int row) where T : View
    {
        Grid.SetRow(view, row);
        return view;
    }

    public static T AssignGridColumn<T>(this T view, int column) where T : View
    {
        Grid.SetColumn(view, column);
        return view;
    }
}
