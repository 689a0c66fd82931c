/*
 * Builds WPF controls for the setup windows with shared sizes, margins and Theme brushes and
 * styles. Each method returns a new control that is not yet in any layout, so the caller places
 * it. The Grid helper expects row items with an IsFail property, and Help opens a documentation
 * page in the shell's default handler.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IdsIfcValidator.UI
{
    /// <summary>UI-кирпичики Установщика.</summary>
    internal static class UiFactory
    {
        /// <summary>
        /// These fields read the Theme brushes once, during type initialisation.
        /// </summary>
        public static readonly Brush Accent      = Theme.Accent;
        public static readonly Brush AccentHover = Theme.AccentDeep;
        public static readonly Brush PanelBg     = Theme.Page;
        public static readonly Brush Border      = Theme.Line;
        public static readonly Brush FailBg      = Theme.FailBg;       // строка «не подходит»
        public static readonly Brush FailFg      = Theme.Fail;
        public static readonly Brush OkFg        = Theme.Ok;
        public static readonly Brush Muted       = Theme.Muted;

        /// <summary>
        /// NaN width means the label sizes itself. Bold selects SemiBold with the Ink colour;
        /// otherwise the text uses Muted. The 8-unit right margin spaces controls placed in a Row.
        /// </summary>
        public static TextBlock Label(string text, double width = double.NaN, bool bold = false)
        {
            return new TextBlock
            {
                Text = text,
                Width = width,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = bold ? Theme.Ink : Theme.Muted,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
        }

        /// <summary>
        /// A null text becomes an empty box.
        /// </summary>
        public static TextBox TextBox(string text, double width = double.NaN)
        {
            return new TextBox
            {
                Text = text ?? "", Width = width, MinHeight = 28, VerticalContentAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Because width is required here, a two-argument call resolves to the overload above.
        /// </summary>
        public static TextBox TextBox(string text, double width, string tip)
        {
            var tb = TextBox(text, width);
            tb.ToolTip = tip;
            return tb;
        }

        public static Button Button(string text, double width = 110, bool primary = false)
        {
            var b = new Button
            {
                Content = text,
                Width = width,
                Height = 30,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // Buttons that are not primary keep the default button style.
            if (primary) b.Style = Theme.PrimaryButton;
            return b;
        }

        /// <summary>Кнопка «Инструкция» со ссылкой на страницу документации.</summary>
        public static Button Help(string docsSlug)
        {
            // The click builds the page address from the slug and opens it through shell execute.
            // A failure, such as no registered browser, is ignored.
            var b = Button("Инструкция");
            b.ToolTip = "Открыть инструкцию на docs.example";
            b.Click += (s, e) =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo(
                        "https://docs.example/docs/" + docsSlug + ".html") { UseShellExecute = true });
                }
                catch { }
            };
            return b;
        }

        /// <summary>
        /// With star, width is a proportional share: for example, columns of 1 and 2 split the
        /// remaining space 1:2. Otherwise it is a fixed width. The binding path is read from each
        /// row's item.
        /// </summary>
        public static DataGridTextColumn Column(string header, string path, double width, bool star = false)
        {
            return new DataGridTextColumn
            {
                Header = header,
                Binding = new System.Windows.Data.Binding(path),
                Width = star ? new DataGridLength(width, DataGridLengthUnitType.Star) : new DataGridLength(width)
            };
        }

        /// <summary>Таблица только для чтения: горизонтальные линии сетки,
        /// строки «не подходит» (IsFail) выделяются фоном и текстом.</summary>
        public static DataGrid Grid(bool highlightFails = true)
        {
            // Columns are not generated, so callers must add them, for example with Column. Auto
            // ColumnWidth applies only to columns without their own width.
            var g = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                SelectionMode = DataGridSelectionMode.Extended,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HorizontalGridLinesBrush = Theme.Line,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                RowHeaderWidth = 0,
                Background = Theme.Card,
                RowBackground = Theme.Card,
                AlternationCount = 2,
                BorderBrush = Theme.Line,
                BorderThickness = new Thickness(1),
                FontSize = 12,
                MinRowHeight = 26,
                EnableRowVirtualization = true,
                ColumnWidth = new DataGridLength(1, DataGridLengthUnitType.Auto)
            };

            // The row style is based on Theme.TableRow, so the theme's row settings stay in effect
            // and only the trigger is added.
            if (highlightFails)
            {
                var rowStyle = new Style(typeof(DataGridRow), Theme.TableRow);
                // Only rows whose item's IsFail equals true get the fail colours. Rows whose item
                // lacks the property do not match.
                var fail = new DataTrigger { Binding = new System.Windows.Data.Binding("IsFail"), Value = true };
                fail.Setters.Add(new Setter(Control.BackgroundProperty, FailBg));
                fail.Setters.Add(new Setter(Control.ForegroundProperty, FailFg));
                rowStyle.Triggers.Add(fail);
                g.RowStyle = rowStyle;
            }

            return g;
        }

        /// <summary>Карточка с отступом 14 по умолчанию.</summary>
        public static Border Card(UIElement child, Thickness? padding = null)
        {
            // A null padding gives 14 on every side.
            return Theme.CardPanel(child, padding ?? new Thickness(14));
        }

        public static StackPanel Row(params UIElement[] children)
        {
            // The 8-unit bottom margin spaces stacked rows. Calling with no children gives an
            // empty panel.
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            foreach (var c in children) sp.Children.Add(c);
            return sp;
        }
    }
}
