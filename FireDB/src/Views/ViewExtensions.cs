/*
 * Sets a view's Grid column and returns that same view, so calls can be chained.
 */
namespace FireDB.Views;

static class ViewExtensions
{
    public static T AssignColumn<T>(this T view, int column) where T : View
    {
        Microsoft.Maui.Controls.Grid.SetColumn(view, column);
        return view;
    }
}
