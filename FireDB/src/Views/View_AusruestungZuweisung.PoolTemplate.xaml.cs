/*
 * Supplies, within the view, the template for the pool editor's aggregate list. For each item, it
 * builds a one-row grid of five text entries. Each entry is two-way bound to a property of that
 * row's binding context, so edits flow back into the item.
 */
using FireDB.Models;

namespace FireDB.Views
{
    public partial class View_AusruestungZuweisung : ContentView
    {
        /// <summary>
        /// Zeilenvorlage für die Aggregat-Liste im Pool-Editor.
        /// Jede Zeile zeigt Typ, Hersteller, Modell, Größe und Anzahl
        /// eines <see cref="PoolAggregateRowDto"/> zum Bearbeiten.
        /// </summary>
        private static DataTemplate ErstellePoolAggregatVorlage()
        {
            // The factory lambda runs once per displayed row, so every row gets its own controls
            // bound to its own item.
            return new DataTemplate(() =>
            {
                var typ = new Entry();
                // TwoWay writes typed text back into the bound item as well as showing its value.
                typ.SetBinding(Entry.TextProperty, new Binding("typ", BindingMode.TwoWay));

                var hersteller = new Entry();
                hersteller.SetBinding(Entry.TextProperty, new Binding("hersteller", BindingMode.TwoWay));

                var modell = new Entry();
                modell.SetBinding(Entry.TextProperty, new Binding("modell", BindingMode.TwoWay));

                var groesse = new Entry();
                groesse.SetBinding(Entry.TextProperty, new Binding("groesse", BindingMode.TwoWay));

                // Numeric only selects the on-screen keyboard.
                var anzahl = new Entry { Keyboard = Keyboard.Numeric };
                anzahl.SetBinding(Entry.TextProperty, new Binding("anzahl", BindingMode.TwoWay));

                var zeile = new Grid { ColumnSpacing = 6 };
                // Five equal star columns, one per entry, split the row width evenly.
                for (int i = 0; i < 5; i++)
                {
                    zeile.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                }

                // Add takes column then row; all entries sit in row 0, in field order.
                zeile.Add(typ, 0, 0);
                zeile.Add(hersteller, 1, 0);
                zeile.Add(modell, 2, 0);
                zeile.Add(groesse, 3, 0);
                zeile.Add(anzahl, 4, 0);

                return zeile;
            });
        }
    }
}
