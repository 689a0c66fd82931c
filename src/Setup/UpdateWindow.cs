/*
 * Shows a small always-on-top progress popup in the bottom-right corner of the work area while an
 * update runs. Report, Done and Failed post their UI changes through Dispatcher.BeginInvoke, so
 * they can be called from other threads without waiting. Done leaves the window open for five
 * seconds and then closes it. Failed keeps it open with the text and bar in the failure color.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using IdsIfcValidator.UI;

namespace IdsIfcValidator.Setup
{
    /// <summary>
    /// Небольшое всплывающее окно обновления в углу экрана.
    /// </summary>
    internal sealed class UpdateWindow : Window
    {
        private readonly TextBlock _title = new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            FontSize = 14,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        private readonly TextBlock _stage = new TextBlock
        {
            Foreground = Theme.Muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 10)
        };

        /// <summary>
        /// Maximum is 1 so a fraction maps directly onto the bar; the bar starts indeterminate
        /// until Report passes a non-negative value.
        /// </summary>
        private readonly ProgressBar _bar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            IsIndeterminate = true
        };

        public UpdateWindow(string version)
        {
            Title = "Обновление IDS Core";
            Width = 380;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.ToolWindow;
            Topmost = true;
            // With ShowActivated false the popup appears without taking focus from the current
            // window.
            ShowActivated = false;

            Theme.Apply(this);

            _title.Text = "IDS Core обновляется до " + version;

            StackPanel panel = new StackPanel { Margin = new Thickness(16, 14, 16, 16) };
            panel.Children.Add(_title);
            panel.Children.Add(_stage);
            panel.Children.Add(_bar);
            Content = panel;

            // Positioning waits for Loaded because ActualWidth and ActualHeight are known only
            // after layout; the window is placed 16 units from the right and bottom edges of the
            // work area.
            Loaded += (s, e) =>
            {
                Rect work = SystemParameters.WorkArea;
                Left = work.Right - ActualWidth - 16;
                Top = work.Bottom - ActualHeight - 16;
            };
        }

        /// <summary>Обновить этап. fraction в диапазоне 0..1; отрицательное значение — неопределённый ход.</summary>
        public void Report(string stage, double fraction)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _stage.Text = stage;
                // A negative fraction only switches the bar to indeterminate and keeps its
                // previous value; values above 1 are clamped, so 1.3 shows a full bar.
                _bar.IsIndeterminate = fraction < 0;
                if (fraction >= 0)
                {
                    _bar.Value = Math.Min(1, fraction);
                }
            }));
        }

        public void Done(string stage)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _stage.Text = stage;
                _stage.Foreground = Theme.Ok;
                _bar.IsIndeterminate = false;
                _bar.Value = 1;

                // The timer stops itself on its first tick before closing, so Close runs only
                // once.
                DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    Close();
                };
                timer.Start();
            }));
        }

        public void Failed(string stage)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _stage.Text = stage;
                _stage.Foreground = Theme.Fail;
                _bar.IsIndeterminate = false;
                _bar.Foreground = Theme.Fail;
            }));
        }
    }
}
