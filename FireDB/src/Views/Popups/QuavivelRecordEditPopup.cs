/*
 * Builds a popup form for editing one record of a member section, with one input per field laid
 * out in a two-column grid. Each input is chosen by the field's kind, and it writes every change
 * into a working dictionary keyed by CSV header. The apply button closes the popup and returns
 * that dictionary, while cancel closes it with null. The dictionary is a case-insensitive copy of
 * the initial values or, if none are given, every field's header mapped to null. Inputs read their
 * starting state through Current and write back from their change handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Maui.Views;
using FireDB.Models;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace FireDB.Views.Popups
{
    public sealed class QuavivelRecordEditPopup : Popup<Dictionary<string, string>>
    {
        private readonly QuavivelMemberSection _section;
        /// <summary>
        /// Working copy of the record, so edits never touch the caller's dictionary. Keys match
        /// regardless of case, and the handlers set entries through the indexer, which adds any
        /// header that was missing.
        /// </summary>
        private readonly Dictionary<string, string> _values;

        public QuavivelRecordEditPopup(
            QuavivelMemberSection section,
            Dictionary<string, string> initialValues = null)
        {
            _section = section ?? throw new ArgumentNullException(nameof(section));
            // Keys that differ only by case, in initialValues or among the field headers, make the
            // dictionary construction throw ArgumentException.
            _values = initialValues != null
                ? new Dictionary<string, string>(initialValues, StringComparer.OrdinalIgnoreCase)
                : _section.Fields.ToDictionary(
                    f => f.CsvHeader,
                    f => (string)null,
                    StringComparer.OrdinalIgnoreCase);

            CanBeDismissedByTappingOutsideOfPopup = true;
            Content = BuildContent();
        }

        private View BuildContent()
        {
            var title = new Label
            {
                Text = _section.Name + " erfassen",
                FontSize = 20,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#111827")
            };

            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star }
                },
                ColumnSpacing = 12,
                RowSpacing = 12
            };

            for (var i = 0; i < _section.Fields.Count; i++)
            {
                var field = _section.Fields[i];
                // Fields fill rows left to right. For example, index 5 gives row 5/2 = 2 and
                // column 5%2 = 1, and a new auto-height row is added when the first field of that
                // row arrives.
                var row = i / 2;
                var column = i % 2;
                if (grid.RowDefinitions.Count <= row)
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var fieldView = BuildField(field);
                Grid.SetRow(fieldView, row);
                Grid.SetColumn(fieldView, column);
                grid.Children.Add(fieldView);
            }

            var cancelButton = new Button { Text = "Abbrechen" };
            // Closing with null lets the caller tell cancel apart from apply. The close is
            // dispatched to run asynchronously from the click handler.
            cancelButton.Clicked += (_, __) => Dispatcher.Dispatch(async () =>
                await CloseAsync(null));

            var applyButton = new Button
            {
                Text = "Übernehmen",
                BackgroundColor = Color.FromArgb("#14532D"),
                TextColor = Colors.White
            };
            // Returns the same working dictionary, so fields the user never touched keep their
            // initial values, including null.
            applyButton.Clicked += (_, __) => Dispatcher.Dispatch(async () =>
                await CloseAsync(_values));

            var buttons = new HorizontalStackLayout
            {
                Spacing = 8,
                HorizontalOptions = LayoutOptions.End,
                Children = { cancelButton, applyButton }
            };

            // The starred middle row gives the scrolling field grid all height left between the
            // title and the buttons in this fixed-size popup.
            var root = new Grid
            {
                WidthRequest = 760,
                HeightRequest = 620,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = GridLength.Auto }
                },
                RowSpacing = 14
            };

            root.Children.Add(title);
            var scrollView = new ScrollView { Content = grid };
            Grid.SetRow(scrollView, 1);
            root.Children.Add(scrollView);
            Grid.SetRow(buttons, 2);
            root.Children.Add(buttons);

            return new Border
            {
                Padding = 18,
                Stroke = Color.FromArgb("#D1D5DB"),
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = 10 },
                BackgroundColor = Colors.White,
                Content = root
            };
        }

        private View BuildField(QuavivelMemberField field)
        {
            var label = new Label
            {
                Text = field.IsRequired ? field.Label + " *" : field.Label,
                FontSize = 12,
                TextColor = Color.FromArgb("#374151")
            };

            View input;

            if (field.Kind == QuavivelFieldKind.Boolean)
            {
                var toggle = new Switch
                {
                    HorizontalOptions = LayoutOptions.Start,
                    IsToggled = string.Equals(Current(field), "true", StringComparison.OrdinalIgnoreCase)
                };
                // Writes lowercase "true" or "false", and only once the user toggles, so an
                // untouched value stays as it was.
                toggle.Toggled += (_, e) => _values[field.CsvHeader] = e.Value ? "true" : "false";
                input = toggle;
            }
            else if (field.Kind == QuavivelFieldKind.Memo)
            {
                var editor = new Editor
                {
                    Placeholder = field.Label,
                    Text = Current(field),
                    AutoSize = EditorAutoSizeOption.TextChanges,
                    MinimumHeightRequest = 86,
                    MaxLength = field.MaxLength ?? int.MaxValue
                };
                editor.TextChanged += (_, e) => _values[field.CsvHeader] = e.NewTextValue;
                input = editor;
            }
            else if (field.Kind == QuavivelFieldKind.Enum && field.AllowedValues is { Count: > 0 } allowedValues)
            {
                var picker = new Picker
                {
                    Title = field.Label,
                    ItemsSource = allowedValues.ToList()
                };
                var current = Current(field);
                // A stored value not found in the list leaves FirstOrDefault returning null, so
                // nothing is selected. The stored text remains until the user picks an item, which
                // then writes the list's own spelling.
                if (!string.IsNullOrWhiteSpace(current))
                    picker.SelectedItem = allowedValues.FirstOrDefault(value =>
                        string.Equals(value, current, StringComparison.OrdinalIgnoreCase));
                // A cleared selection stores null for this header.
                picker.SelectedIndexChanged += (_, __) => _values[field.CsvHeader] = picker.SelectedItem?.ToString();
                input = picker;
            }
            else
            {
                var entry = new Entry
                {
                    Placeholder = field.Label,
                    Text = Current(field),
                    MaxLength = field.MaxLength ?? int.MaxValue,
                    Keyboard = field.Kind is QuavivelFieldKind.Number or QuavivelFieldKind.Double
                        ? Keyboard.Numeric
                        : Keyboard.Default
                };
                entry.TextChanged += (_, e) => _values[field.CsvHeader] = e.NewTextValue;
                input = entry;
            }

            SemanticProperties.SetDescription(input, field.CsvHeader + ": " + field.Label);

            var stack = new VerticalStackLayout { Spacing = 4, Children = { label, input } };
            // The hint line shows the length limit when one is set, otherwise the field kind's
            // name.
            stack.Children.Add(new Label
            {
                Text = field.MaxLength is int maxLength
                    ? $"{field.CsvHeader} · max. {maxLength} Zeichen"
                    : $"{field.CsvHeader} · {field.Kind}",
                FontSize = 10,
                TextColor = Color.FromArgb("#6B7280")
            });
            return stack;
        }

        /// <summary>
        /// Returns null both when the header is absent and when its stored value is null.
        /// </summary>
        private string Current(QuavivelMemberField field) =>
            _values.TryGetValue(field.CsvHeader, out var value) ? value : null;
    }
}
