/*
 * Defines the shared look of the Installer windows: frozen brushes, two styles built once when the
 * class is first used, and helpers that dress a window, wrap content in a card and build the
 * header row. A window calls Apply on itself, then composes its layout from CardPanel and Header.
 * PrimaryButton and TableRow are assigned to controls elsewhere. Static initializers run in
 * textual order, so each brush must be declared above the styles that read it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IdsIfcValidator.Core;

namespace IdsIfcValidator.UI
{
    /// <summary>Цвета, стили и шапка окон Установщика.</summary>
    internal static class Theme
    {
        // синие — как в логотипе (Logo.cs)
        public static readonly Brush Accent     = Rgb(0x1f, 0x78, 0xf5);
        public static readonly Brush AccentDeep = Rgb(0x14, 0x70, 0xf5);   // Accent под мышью
        public static readonly Brush Page       = Rgb(0xf4, 0xf7, 0xfb);   // фон окна
        public static readonly Brush Card       = Brushes.White;            // фон карточек и таблиц
        public static readonly Brush Line       = Rgb(0xdc, 0xe8, 0xf8);   // рамки и линии сетки
        public static readonly Brush Ink        = Rgb(0x1c, 0x24, 0x33);   // основной текст
        public static readonly Brush Muted      = Rgb(0x6b, 0x77, 0x8c);   // второстепенный текст
        public static readonly Brush Ok         = Rgb(0x1e, 0x8e, 0x3e);
        public static readonly Brush Fail       = Rgb(0xc6, 0x28, 0x28);
        public static readonly Brush FailBg     = Rgb(0xfd, 0xec, 0xec);

        /// <summary>Главная кнопка: синяя с белым текстом, темнее под мышью.</summary>
        public static readonly Style PrimaryButton = MakePrimaryButton();

        /// <summary>Базовый стиль строки таблицы (UiFactory.Grid достраивает на нём подсветку).</summary>
        public static readonly Style TableRow = MakeTableRow();

        /// <summary>
        /// Sets the window's background, text colour and font. Foreground, FontFamily and FontSize
        /// are inherited in WPF, so every child that sets none of its own picks up Ink, Segoe UI
        /// and size 13. Each window has to call this itself.
        /// </summary>
        public static void Apply(Window window)
        {
            window.Background = Page;
            window.Foreground = Ink;
            window.FontFamily = new FontFamily("Segoe UI");
            window.FontSize = 13;
        }

        /// <summary>
        /// The caller chooses the inner padding. The frame is always one pixel of Line with rounded
        /// corners of radius 4 on a Card background.
        /// </summary>
        public static Border CardPanel(UIElement child, Thickness padding)
        {
            return new Border
            {
                Child = child,
                Padding = padding,
                Background = Card,
                BorderBrush = Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4)
            };
        }

        /// <summary>Шапка окна: логотип, название, подзаголовок и кнопка «Инструкция».</summary>
        public static Border Header(string docsSlug, string subtitle)
        {
            // The grid has three columns. The two Auto columns hold the logo and the help button
            // and shrink to their content. The middle column takes all remaining width, which
            // pushes the button to the right edge.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The logo is added without SetColumn, so it lands in column 0. When Branding.ShowLogo
            // is false that Auto column collapses to zero width, and the texts start at the left
            // edge.
            if (Branding.ShowLogo)
                grid.Children.Add(new Image
                {
                    Source = Logo.Render(44), Width = 44, Height = 44, Margin = new Thickness(0, 0, 12, 0)
                });

            var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            texts.Children.Add(new TextBlock
            {
                Text = Branding.Name, FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = Ink
            });
            texts.Children.Add(new TextBlock { Text = subtitle, Foreground = Muted });
            Grid.SetColumn(texts, 1);
            grid.Children.Add(texts);

            // The margin is reset to zero, replacing any margin the factory gave the button, so
            // the button sits flush against the right side of its column.
            Button help = UiFactory.Help(docsSlug);
            help.Margin = new Thickness(0);
            help.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(help, 2);
            grid.Children.Add(help);

            // The bottom margin of 12 keeps a gap between the header and whatever the window
            // stacks below it.
            return new Border { Child = grid, Margin = new Thickness(0, 0, 0, 12) };
        }

        /// <summary>
        /// Reads Accent and AccentDeep, so PrimaryButton must stay declared below them. Moved above
        /// them, these setters would capture null brushes.
        /// </summary>
        private static Style MakePrimaryButton()
        {
            // свой шаблон: у стандартной кнопки подсветка под мышью перекрывает Background
            var border = new FrameworkElementFactory(typeof(Border));
            // The TemplateBinding ties the border's fill to the button's Background. The style
            // setter and the hover trigger only change Background, so without this binding neither
            // colour would show.
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);

            var style = new Style(typeof(Button));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Accent));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Button)) { VisualTree = border }));
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Control.BackgroundProperty, AccentDeep));
            style.Triggers.Add(hover);
            // The custom template has no disabled look of its own, so a disabled button is only
            // faded to half opacity and keeps its colours.
            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5));
            style.Triggers.Add(disabled);
            return style;
        }

        private static Style MakeTableRow()
        {
            var style = new Style(typeof(DataGridRow));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Ink));
            // чередование строк (AlternationCount = 2 в UiFactory.Grid)
            var odd = new Trigger { Property = ItemsControl.AlternationIndexProperty, Value = 1 };
            // Rows with AlternationIndex 1, that is every second row, get the Page fill. Rows with
            // index 0 keep the grid's own background.
            odd.Setters.Add(new Setter(Control.BackgroundProperty, Page));
            style.Triggers.Add(odd);
            return style;
        }

        /// <summary>
        /// Freezing makes the brush read-only, so one static instance can be shared by every window
        /// and used from any thread.
        /// </summary>
        private static SolidColorBrush Rgb(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
    }
}
