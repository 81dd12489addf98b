/*
 * Builds the add-on's shared palette and hands out pre-styled WPF controls and DataGrid pieces.
 * The brushes are created once, frozen through Frozen, and read by every factory method. Each
 * factory call returns a new control, style or column that has no parent yet, so the caller places
 * it and owns it. GridHeaderStyle, GridCellStyle and GridRowStyle are built to be set together on
 * one DataGrid, while the column builders bind to property paths on each row's item. The row style
 * also expects items that expose Enabled and IsLocked. Nothing here changes after type
 * initialisation, so calls can come in any order.
 */
#region Usings
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
#endregion

namespace NinjaTrader.NinjaScript.AddOns.TorveTia
{
    /// <summary>
    /// Visual system shared by every window and panel in the add-on: a flat, dense, dark surface with
    /// saturated semantic colour reserved for state (accept/warn/reject).
    /// </summary>
    internal static class Theme
    {
        // Surfaces. Canvas is the window backing; Panel is a raised card; Row* are the two striping
        // levels of the trade/role grids. The deltas between them are small on purpose — contrast in
        // a dense grid belongs to the status colours, not to the chrome.
        public static readonly Brush Canvas      = Frozen(0x16, 0x18, 0x1C);
        /// <summary>
        /// Each value is three bytes of red, green and blue with full opacity. Frozen builds and
        /// freezes each brush once, when the class is first used.
        /// </summary>
        public static readonly Brush Panel       = Frozen(0x1E, 0x21, 0x26);
        public static readonly Brush PanelAlt    = Frozen(0x1A, 0x1D, 0x22);
        public static readonly Brush PanelBorder = Frozen(0x2E, 0x33, 0x3C);
        public static readonly Brush GridLine    = Frozen(0x28, 0x2C, 0x34);
        public static readonly Brush RowBase     = Frozen(0x1C, 0x1F, 0x24);
        public static readonly Brush RowAlt      = Frozen(0x20, 0x23, 0x29);
        public static readonly Brush HeaderBg    = Frozen(0x26, 0x2A, 0x32);

        // Text. TextDim is used for labels and captions; TextFaint is the faintest tone.
        public static readonly Brush Text      = Frozen(0xE2, 0xE8, 0xF0);
        public static readonly Brush TextDim   = Frozen(0x8B, 0x94, 0xA3);
        public static readonly Brush TextFaint = Frozen(0x64, 0x6C, 0x7A);

        // Brand accent and its dimmer companion.
        public static readonly Brush Accent    = Frozen(0x17, 0xB8, 0xA6);
        public static readonly Brush AccentDim = Frozen(0x11, 0x7A, 0x6F);

        // Semantic state. Saturated but dark-anchored so they read on the panel surface without
        // vibrating.
        public static readonly Brush Positive = Frozen(0x34, 0xC7, 0x7B);
        public static readonly Brush Negative = Frozen(0xE9, 0x5A, 0x54);
        public static readonly Brush Warning  = Frozen(0xE0, 0xA3, 0x3B);
        public static readonly Brush Danger   = Frozen(0xB0, 0x3A, 0x32);
        public static readonly Brush Neutral  = Frozen(0x3A, 0x3F, 0x49);
        public static readonly Brush Selection = Frozen(0x1E, 0x4A, 0x54);

        /// <summary>
        /// Card uses this constant. Inside this class, `new CornerRadius(...)` still names the WPF
        /// type, because type lookup skips non-type members. The bare name CornerRadius in an
        /// argument means this constant.
        /// </summary>
        public const double CornerRadius = 3.0;

        /// <summary>
        /// Freezing makes the brush immutable and lets any thread read it. Code that later tries to
        /// change a shared palette brush gets an InvalidOperationException instead of quietly
        /// recolouring every control.
        /// </summary>
        private static SolidColorBrush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>One-off colour outside the shared palette (kept frozen so it shares the render pool).</summary>
        public static SolidColorBrush Rgb(byte r, byte g, byte b)
        {
            // Each call allocates a new brush and nothing is cached. A caller that reuses a colour
            // should keep the returned instance.
            return Frozen(r, g, b);
        }

        /// <summary>
        /// Small-caps section caption. Case carries the hierarchy so labels never fall back on size
        /// or weight for emphasis — those stay free to say something about the *value*.
        /// </summary>
        public static TextBlock SectionTitle(string text)
        {
            // Invariant upper-casing keeps the caption the same in every user locale. A null text
            // throws here, which is why Card checks the title before calling this.
            return new TextBlock
            {
                Text = text.ToUpperInvariant(),
                Foreground = TextDim,
                FontSize = 10.5,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 8),
            };
        }

        /// <summary>Field label. Dim — distinguishable from a section caption without shouting over the value it names.</summary>
        public static TextBlock Label(string text)
        {
            // The right margin of 6 spaces the label from the field placed after it in a
            // horizontal row.
            return new TextBlock
            {
                Text = text,
                Foreground = TextDim,
                FontSize = 11.0,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            };
        }

        /// <summary>A raised, titled surface. Cards are the unit of grouping.</summary>
        public static Border Card(string title, UIElement content)
        {
            // The first row is Auto so it fits the caption. The second row is Star so the content
            // gets all the remaining height of the card.
            var stack = new Grid();
            stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            stack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // A null or empty title adds no caption. The Auto row then collapses to zero and the
            // content starts at the top of the padding.
            if (!string.IsNullOrEmpty(title))
            {
                var caption = SectionTitle(title);
                Grid.SetRow(caption, 0);
                stack.Children.Add(caption);
            }

            // The content becomes a child of this grid, so it must not already have a parent. WPF
            // throws when an element already in a tree is added again.
            Grid.SetRow(content, 1);
            stack.Children.Add(content);

            // With 1px border, 12px side padding and 10px vertical padding, a card is 26px wider
            // and 22px taller than its content.
            return new Border
            {
                Background = Panel,
                BorderBrush = PanelBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(CornerRadius),
                Padding = new Thickness(12, 10, 12, 10),
                Child = stack,
            };
        }

        public static CheckBox Check(string content, string tooltip = null)
        {
            var check = new CheckBox
            {
                Content = content,
                Foreground = Text,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 16, 0),
                ToolTip = tooltip,
            };
            // WPF hides tooltips on disabled elements by default. This keeps the tooltip showing
            // when the check box is disabled.
            ToolTipService.SetShowOnDisabled(check, true);
            return check;
        }

        /// <summary>
        /// Standard flat button.
        /// </summary>
        public static Button Button(string text, Brush background, string tooltip = null, double width = 96)
        {
            // Inside a method named Button, `new Button` still resolves to the control type. The
            // width parameter becomes MinWidth, so longer text can widen the button past 96 but a
            // short label never shrinks it.
            var button = new Button
            {
                Content = text,
                Background = background,
                Foreground = Text,
                BorderBrush = PanelBorder,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(0, 0, 8, 0),
                MinWidth = width,
                MinHeight = 28,
                FontSize = 12,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = tooltip,
            };
            ToolTipService.SetShowOnDisabled(button, true);
            return button;
        }

        public static ComboBox Combo(double width, string tooltip = null)
        {
            // Height is fixed rather than content-sized: a dense tool's columns only line up if every
            // field is the same height.
            return new ComboBox
            {
                Width = width,
                Height = 26,
                FontSize = 12,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = tooltip,
            };
        }

        /// <summary>
        /// The height of 26, font size 12 and right margin of 8 match Combo, so text boxes and
        /// combo boxes in one row share a baseline and spacing.
        /// </summary>
        public static TextBox Input(double width, string tooltip = null)
        {
            return new TextBox
            {
                Width = width,
                Height = 26,
                FontSize = 12,
                Margin = new Thickness(0, 0, 8, 0),
                Padding = new Thickness(4, 0, 4, 0),
                Background = PanelAlt,
                Foreground = Text,
                BorderBrush = PanelBorder,
                CaretBrush = Accent,
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = tooltip,
            };
        }

        /// <summary>
        /// Flat status pill. The fill is the signal; the word inside says what the signal means.
        /// </summary>
        public static Border Pill(TextBlock content, Brush background)
        {
            // The corner radius of 10 rounds the ends fully for a single line of 11–12pt text
            // inside 3px vertical padding. The TextBlock passed in becomes the child and must have
            // no other parent.
            return new Border
            {
                Background = background,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 3, 10, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Child = content,
            };
        }

        /// <summary>
        /// Header style for the grids, with the divider lines drawn once per column and row.
        /// </summary>
        public static Style GridHeaderStyle()
        {
            // One new Style is built per call and nothing is shared between grids. The
            // DataGridColumnHeader type lives in the Primitives namespace.
            var s = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            s.Setters.Add(new Setter(Control.BackgroundProperty, HeaderBg));
            s.Setters.Add(new Setter(Control.ForegroundProperty, TextDim));
            s.Setters.Add(new Setter(Control.BorderBrushProperty, GridLine));
            // Only the right and bottom edges get a border. Neighbouring headers therefore share
            // one 1px divider instead of drawing a doubled 2px line.
            s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
            s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 0, 6, 0)));
            s.Setters.Add(new Setter(Control.FontSizeProperty, 10.5));
            s.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
            s.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
            return s;
        }

        public static Style GridCellStyle()
        {
            // The default DataGridCell draws a blue focus rectangle. Selection is shown by fill alone.
            var s = new Style(typeof(DataGridCell));
            // A transparent cell lets the row's own fill show through, whether that is RowBase or
            // RowAlt on hover. The whole row then reads as one band.
            s.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            s.Setters.Add(new Setter(Control.ForegroundProperty, Text));
            s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 0, 6, 0)));
            s.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
            // While a cell is selected, this trigger overrides the transparent background with
            // Selection. Because of that, selection can show through fill alone.
            var selected = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
            selected.Setters.Add(new Setter(Control.BackgroundProperty, Selection));
            selected.Setters.Add(new Setter(Control.ForegroundProperty, Text));
            s.Triggers.Add(selected);
            return s;
        }

        public static Style GridRowStyle()
        {
            // An enabled row carries an accent rail on its left edge.
            var s = new Style(typeof(DataGridRow));
            s.Setters.Add(new Setter(Control.BackgroundProperty, RowBase));
            s.Setters.Add(new Setter(Control.ForegroundProperty, Text));

            // The binding path resolves against the row's data item. An item that has no Enabled
            // property gives a binding error, and the rail is never drawn for it.
            var enabled = new DataTrigger { Binding = new System.Windows.Data.Binding("Enabled"), Value = true };
            enabled.Setters.Add(new Setter(DataGridRow.BorderBrushProperty, Accent));
            enabled.Setters.Add(new Setter(DataGridRow.BorderThicknessProperty, new Thickness(2, 0, 0, 0)));
            s.Triggers.Add(enabled);

            // A locked row repeats the rail in Warning, which is a different claim from "enabled".
            var locked = new DataTrigger { Binding = new System.Windows.Data.Binding("IsLocked"), Value = true };
            locked.Setters.Add(new Setter(DataGridRow.BorderBrushProperty, Warning));
            locked.Setters.Add(new Setter(DataGridRow.BorderThicknessProperty, new Thickness(2, 0, 0, 0)));
            s.Triggers.Add(locked);

            // Hover changes only the background, so it combines with either rail. Here RowAlt
            // serves as the hover fill, because this style sets no alternation striping.
            var hover = new Trigger { Property = DataGridRow.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Control.BackgroundProperty, RowAlt));
            s.Triggers.Add(hover);

            return s;
        }

        /// <summary>
        /// Column header that explains itself on hover: every column carries its definition as a
        /// tooltip on the header.
        /// </summary>
        private static TextBlock HeaderBlock(string text, string tooltip)
        {
            // A TextBlock header is used instead of a plain string so the column's tooltip can
            // attach to it.
            var block = new TextBlock
            {
                Text = text,
                ToolTip = tooltip,
            };
            ToolTipService.SetShowOnDisabled(block, true);

            return block;
        }

        public static DataGridTextColumn ReadOnlyColumn(string header, string path, double width, string tooltip,
            string format = null, TextAlignment align = TextAlignment.Left, string foregroundPath = null)
        {
            // The double converts implicitly to a fixed pixel DataGridLength. Star or Auto widths
            // can't be passed through this parameter.
            var col = new DataGridTextColumn
            {
                Header = HeaderBlock(header, tooltip),
                Width = width,
                IsReadOnly = true,
            };

            // A null format leaves the bound value's default text conversion in place. For
            // example, a format of "N2" shows 1234.5 as 1,234.50 in an English culture.
            col.Binding = new System.Windows.Data.Binding(path)
            {
                StringFormat = format,
            };

            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center));
            style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, align));
            style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            // The tooltip shows the cell's own formatted text, so text cut off by the ellipsis can
            // still be read in full on hover.
            style.Setters.Add(new Setter(TextBlock.ToolTipProperty, new System.Windows.Data.Binding("Text")
            {
                RelativeSource = System.Windows.Data.RelativeSource.Self,
            }));
            // This binds against the row item. The property it names must produce a Brush, or a
            // value WPF can convert to one, to colour the text per row.
            if (foregroundPath != null)
            {
                style.Setters.Add(new Setter(TextBlock.ForegroundProperty, new System.Windows.Data.Binding(foregroundPath)));
            }
            // ElementStyle styles only the display TextBlock. The column is read-only, so no
            // editing element ever replaces it.
            col.ElementStyle = style;

            return col;
        }

        /// <summary>
        /// In-cell checkbox, centred in its cell.
        /// </summary>
        public static DataGridTemplateColumn CheckColumn(string header, string path, double width, string tooltip, string isEnabledPath = null)
        {
            // A FrameworkElementFactory describes the cell's visual tree, so each row gets its own
            // CheckBox built from this template. TwoWay with PropertyChanged writes every click
            // straight to the item, without waiting for the DataGrid to commit a row edit.
            var cb = new FrameworkElementFactory(typeof(CheckBox));
            cb.SetBinding(CheckBox.IsCheckedProperty, new System.Windows.Data.Binding(path)
            {
                Mode = System.Windows.Data.BindingMode.TwoWay,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged,
            });
            cb.SetValue(CheckBox.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cb.SetValue(CheckBox.VerticalAlignmentProperty, VerticalAlignment.Center);
            cb.SetValue(CheckBox.ToolTipProperty, tooltip);
            // When given, this binds the check box's IsEnabled to a property on the same row item,
            // so some rows can be made read-only.
            if (isEnabledPath != null)
            {
                cb.SetBinding(CheckBox.IsEnabledProperty, new System.Windows.Data.Binding(isEnabledPath));
            }

            return new DataGridTemplateColumn
            {
                Header = HeaderBlock(header, tooltip),
                Width = width,
                CellTemplate = new DataTemplate { VisualTree = cb },
            };
        }

        /// <summary>
        /// In-cell editable combo.
        /// </summary>
        public static DataGridTemplateColumn ComboColumn(string header, string path, object itemsSource, string displayMemberPath,
            string selectedValuePath, double width, string tooltip, string itemsSourcePath = null, string isEnabledPath = null)
        {
            var cb = new FrameworkElementFactory(typeof(ComboBox));
            // A per-row items path takes precedence, and the shared itemsSource is then ignored.
            // This lets each row offer its own list of choices.
            if (itemsSourcePath != null)
            {
                cb.SetBinding(ComboBox.ItemsSourceProperty, new System.Windows.Data.Binding(itemsSourcePath));
            }
            else
            {
                cb.SetValue(ComboBox.ItemsSourceProperty, itemsSource);
            }
            if (displayMemberPath != null)
            {
                cb.SetValue(ComboBox.DisplayMemberPathProperty, displayMemberPath);
            }
            // With a value path, the item property holds only the chosen entry's key, such as an
            // Id. Without one, the property holds the list object itself, and selection only shows
            // if that object equals an entry in the list.
            if (selectedValuePath != null)
            {
                cb.SetValue(ComboBox.SelectedValuePathProperty, selectedValuePath);
                cb.SetBinding(ComboBox.SelectedValueProperty, new System.Windows.Data.Binding(path)
                {
                    Mode = System.Windows.Data.BindingMode.TwoWay,
                    UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged,
                });
            }
            else
            {
                cb.SetBinding(ComboBox.SelectedItemProperty, new System.Windows.Data.Binding(path)
                {
                    Mode = System.Windows.Data.BindingMode.TwoWay,
                    UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged,
                });
            }
            // The smaller font, padding and 1px/2px margin keep the combo inside a dense row
            // without touching the grid lines.
            cb.SetValue(ComboBox.FontSizeProperty, 11.5);
            cb.SetValue(ComboBox.PaddingProperty, new Thickness(4, 0, 4, 0));
            cb.SetValue(FrameworkElement.MarginProperty, new Thickness(1, 2, 1, 2));
            cb.SetValue(ComboBox.ToolTipProperty, tooltip);
            if (isEnabledPath != null)
            {
                cb.SetBinding(ComboBox.IsEnabledProperty, new System.Windows.Data.Binding(isEnabledPath));
            }

            return new DataGridTemplateColumn
            {
                Header = HeaderBlock(header, tooltip),
                Width = width,
                CellTemplate = new DataTemplate { VisualTree = cb },
            };
        }

        /// <summary>
        /// In-cell editable text with a transparent fill and no border.
        /// </summary>
        public static DataGridTemplateColumn EditColumn(string header, string path, double width, TextAlignment align,
            string tooltip, string isEnabledPath = null, string placeholder = null)
        {
            var tb = new FrameworkElementFactory(typeof(TextBox));
            // TwoWay with PropertyChanged sends each keystroke to the item. If the property is
            // numeric, partial text that won't convert, such as "-", fails validation and the item
            // keeps its previous value.
            tb.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(path)
            {
                Mode = System.Windows.Data.BindingMode.TwoWay,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged,
            });
            // The transparent background and zero border make the editor look like plain cell
            // text, so the row fill and the selection fill still show.
            tb.SetValue(TextBox.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
            tb.SetValue(TextBox.ForegroundProperty, Text);
            tb.SetValue(TextBox.BorderThicknessProperty, new Thickness(0));
            tb.SetValue(TextBox.FontSizeProperty, 11.5);
            tb.SetValue(TextBox.TextAlignmentProperty, align);
            tb.SetValue(TextBox.CaretBrushProperty, Accent);
            tb.SetValue(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center);
            tb.SetValue(TextBox.ToolTipProperty, tooltip);
            // A null or empty placeholder leaves Tag unset. Otherwise the text is stored in Tag,
            // and this method draws nothing from it.
            if (!string.IsNullOrEmpty(placeholder))
            {
                tb.SetValue(TextBox.TagProperty, placeholder);
            }
            if (isEnabledPath != null)
            {
                tb.SetBinding(TextBox.IsEnabledProperty, new System.Windows.Data.Binding(isEnabledPath));
            }

            // The template shows the TextBox in every cell, so the cell is always editable without
            // a separate editing mode. An isEnabledPath binding is the only per-row way to lock
            // it.
            return new DataGridTemplateColumn
            {
                Header = HeaderBlock(header, tooltip),
                Width = width,
                CellTemplate = new DataTemplate { VisualTree = tb },
            };
        }
    }
}
