/*
 * Provides the installer window where the user picks supported Revit versions and a per-user or
 * all-users scope, then runs install or uninstall for each chosen version and writes progress to a
 * log box. The layout builds one VersionRow per supported version. The check boxes and scope radio
 * buttons feed SelectedTargets, which every action re-reads. RefreshState recomputes the path hint
 * and each version's status, and UpdateButtons recomputes button availability and the install
 * label. Run calls the given Installer action for each target, stops at the first error, then
 * refreshes the state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IdsIfcValidator.UI;

namespace IdsIfcValidator.Setup
{
    internal sealed class SetupWindow : Window
    {
        /// <summary>
        /// One entry per supported Revit version, filled by BuildLayout in the order of
        /// Installer.SupportedRevitVersions; WireEvents, RefreshState and PreselectVersions all
        /// iterate it, so BuildLayout must run before them.
        /// </summary>
        private readonly List<VersionRow> _versions = new List<VersionRow>();
        /// <summary>
        /// Both radio buttons sit in the same parent panel and therefore act as one group; the
        /// per-user option starts checked, so AllUsers is false until the user switches.
        /// </summary>
        private readonly RadioButton _perUser = new RadioButton
        {
            Content = "Только для меня  (AppData)",
            IsChecked = true,
            Margin = new Thickness(0, 0, 0, 4)
        };
        private readonly RadioButton _allUsers = new RadioButton
        {
            Content = "Для всех пользователей  (ProgramData, нужны права администратора)"
        };
        /// <summary>
        /// Shows the Addins root for the current scope; RefreshState rewrites it whenever the scope
        /// changes.
        /// </summary>
        private readonly TextBlock _pathText = new TextBlock
        {
            Foreground = UiFactory.Muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0)
        };
        /// <summary>
        /// Read-only monospaced log that is written only through Log.
        /// </summary>
        private readonly TextBox _log = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new FontFamily("Consolas, Courier New"),
            FontSize = 12,
            BorderThickness = new Thickness(0),
            Background = Brushes.White,
            Height = 140
        };
        private readonly Button _installButton = UiFactory.Button("Установить", 140, primary: true);
        private readonly Button _uninstallButton = UiFactory.Button("Удалить", 120);
        private readonly Button _openFolderButton = UiFactory.Button("Открыть папку", 130);
        private readonly Button _closeButton = UiFactory.Button("Закрыть", 100);

        /// <summary>
        /// Order matters: the layout creates the rows, handlers must be attached before
        /// PreselectVersions sets the check boxes so each change reaches UpdateButtons, and
        /// RefreshState fills the status texts before anything is selected.
        /// </summary>
        public SetupWindow()
        {
            Title = "Установка IDS Core для Revit";
            Width = 760;
            Height = 700;
            MinWidth = 660;
            MinHeight = 640;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Theme.Apply(this);

            Content = BuildLayout();
            WireEvents();
            RefreshState();
            PreselectVersions();
        }

        /// <summary>
        /// Evaluated lazily: each enumeration reads the check boxes and the scope radio at that
        /// moment, so callers take ToList to work on one snapshot. Example: Revit 2023 and 2024
        /// checked with the all-users option on yields two targets, both with AllUsers true.
        /// </summary>
        private IEnumerable<InstallTarget> SelectedTargets
        {
            get
            {
                return _versions.Where(v => v.Check.IsChecked == true)
                                .Select(v => new InstallTarget
                                {
                                    RevitVersion = v.Version,
                                    AllUsers = _allUsers.IsChecked == true
                                });
            }
        }

        /// <summary>
        /// Builds a target for any version, whether or not its box is checked, so status and
        /// preselection lookups can use it.
        /// </summary>
        private InstallTarget TargetFor(string version)
        {
            return new InstallTarget { RevitVersion = version, AllUsers = _allUsers.IsChecked == true };
        }

        private UIElement BuildLayout()
        {
            Grid root = new Grid { Margin = new Thickness(14) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The first three rows size to their content; the star row gives the log card all the
            // remaining height.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // First and Last take the ends of the supported list, so a list from 2022 to 2025
            // gives "Revit 2022–2025"; an empty list would make First throw
            // InvalidOperationException.
            Border header = Theme.Header("setup",
                "Версия " + Installer.PluginVersion + " · Revit " + Installer.SupportedRevitVersions.First() +
                "–" + Installer.SupportedRevitVersions.Last());
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            StackPanel stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = "Версии Revit:", FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6)
            });
            // Each version gets a fixed-width check box with a trimmed status line beside it; the
            // row object keeps both so later code can reach them by version.
            foreach (string version in Installer.SupportedRevitVersions)
            {
                VersionRow row = new VersionRow
                {
                    Version = version,
                    Check = new CheckBox { Content = "Revit " + version, Width = 120, VerticalAlignment = VerticalAlignment.Center },
                    State = new TextBlock
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    }
                };
                StackPanel line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
                line.Children.Add(row.Check);
                line.Children.Add(row.State);
                stack.Children.Add(line);
                _versions.Add(row);
            }

            stack.Children.Add(new TextBlock
            {
                Text = "Куда установить:", FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 10, 0, 4)
            });
            stack.Children.Add(_perUser);
            stack.Children.Add(_allUsers);
            stack.Children.Add(_pathText);

            Border card = UiFactory.Card(stack);
            Grid.SetRow(card, 1);
            root.Children.Add(card);

            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 10, 0, 8)
            };
            buttons.Children.Add(_installButton);
            buttons.Children.Add(_uninstallButton);
            buttons.Children.Add(_openFolderButton);
            buttons.Children.Add(_closeButton);
            Grid.SetRow(buttons, 2);
            root.Children.Add(buttons);

            Border logBorder = UiFactory.Card(_log, new Thickness(8));
            Grid.SetRow(logBorder, 3);
            root.Children.Add(logBorder);

            return root;
        }

        private void WireEvents()
        {
            foreach (VersionRow row in _versions)
            {
                // Checking or unchecking, including the programmatic changes in PreselectVersions,
                // recomputes only the buttons, not the status texts.
                row.Check.Checked += (s, e) => UpdateButtons();
                row.Check.Unchecked += (s, e) => UpdateButtons();
            }
            // Only Checked is handled: selecting one radio unchecks the other, so one Checked
            // event per switch is enough to refresh the path and statuses for the new scope.
            _perUser.Checked += (s, e) => RefreshState();
            _allUsers.Checked += (s, e) => RefreshState();

            // Install and Uninstall are passed as delegates that take a target and a log callback;
            // the second argument is the label that Run prints and compares.
            _installButton.Click += (s, e) => Run(Installer.Install, "Установка");
            _uninstallButton.Click += (s, e) => Run(Installer.Uninstall, "Удаление");
            _openFolderButton.Click += (s, e) => OpenFolder();
            _closeButton.Click += (s, e) => Close();
        }

        /// <summary>
        /// Отмечаем версии, в которых найден Revit или уже установлен плагин.
        /// </summary>
        private void PreselectVersions()
        {
            // A version is preselected when its Revit executable is found or the plugin is already
            // installed for the current scope; otherwise its box is set unchecked.
            foreach (VersionRow row in _versions)
            {
                InstallTarget t = TargetFor(row.Version);
                row.Check.IsChecked = Installer.FindRevitExe(row.Version) != null
                                      || Installer.InstalledVersion(t) != null;
            }
            // Runs once more after the loop so the buttons match the final selection even if no
            // check box changed.
            UpdateButtons();
        }

        private void RefreshState()
        {
            // CommonApplicationData is used for all users and roaming ApplicationData for the
            // current user; the hint ends with a placeholder instead of a real version.
            string root = _allUsers.IsChecked == true
                ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            _pathText.Text = "Путь: " + Path.Combine(root, "Autodesk", "Revit", "Addins") + Path.DirectorySeparatorChar + "<версия>";

            foreach (VersionRow row in _versions)
            {
                InstallTarget target = TargetFor(row.Version);
                string installed = Installer.InstalledVersion(target);
                bool revitExists = Installer.FindRevitExe(row.Version) != null;

                // Three states: installed (green, with a note if Revit is not found), Revit
                // present but plugin absent (muted, with the runtime for that version), or neither
                // (red, warning that installing is still allowed).
                if (installed != null)
                {
                    row.State.Text = "установлен " + installed + (revitExists ? "" : "  •  Revit не найден в Program Files");
                    row.State.Foreground = UiFactory.OkFg;
                }
                else if (revitExists)
                {
                    row.State.Text = "Revit найден, плагин не установлен  •  " + Installer.Runtime(row.Version);
                    row.State.Foreground = UiFactory.Muted;
                }
                else
                {
                    row.State.Text = "Revit не найден — установить можно, но проверьте версию";
                    row.State.Foreground = UiFactory.FailFg;
                }
            }
            // Installed states may have changed, so button availability is recomputed as well.
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            // One snapshot feeds all three decisions, so they agree on the same selection.
            List<InstallTarget> targets = SelectedTargets.ToList();
            _installButton.IsEnabled = targets.Count > 0;
            // Uninstall is available when at least one selected version has the plugin in the
            // current scope.
            _uninstallButton.IsEnabled = targets.Any(t => Installer.InstalledVersion(t) != null);

            bool anyInstalled = targets.Any(t => Installer.InstalledVersion(t) != null);
            // The label says reinstall only when exactly one version is selected and it is already
            // installed; with two or more selected it stays install even if some are installed.
            _installButton.Content = anyInstalled && targets.Count == 1 ? "Переустановить" : "Установить";
        }

        /// <summary>
        /// action is called once per selected target with Log as its message sink; what is both
        /// printed and compared with the install label to decide whether to add the final hint.
        /// </summary>
        private void Run(Action<InstallTarget, Action<string>> action, string what)
        {
            List<InstallTarget> targets = SelectedTargets.ToList();
            if (targets.Count == 0)
            {
                Log("Не выбрана ни одна версия Revit.");
                return;
            }

            Log("--- " + what + ", " + DateTime.Now.ToString("HH:mm:ss") + " ---");
            int done = 0;
            // Targets run in selection order and the loop stops at the first failure, so later
            // targets are skipped. Example: with three selected and the second throwing, done ends
            // at 1 and the third is never attempted.
            foreach (InstallTarget target in targets)
            {
                try
                {
                    action(target, Log);
                    done++;
                }
                catch (UnauthorizedAccessException)
                {
                    // Write-permission errors get their own message pointing to the per-user
                    // option or administrator rights; this catch must stay before the general one.
                    Log("Revit " + target.RevitVersion + ": нет прав на запись в " + target.AddinsDir);
                    MessageBox.Show(this,
                        "Нет прав на запись в папку:" + Environment.NewLine + target.AddinsDir +
                        Environment.NewLine + Environment.NewLine +
                        "Выберите «Только для меня» или запустите установщик от имени администратора.",
                        "Установка IDS IFC Validator", MessageBoxButton.OK, MessageBoxImage.Warning);
                    break;
                }
                catch (Exception ex)
                {
                    // Any other exception shows its message and also ends the loop.
                    Log("Revit " + target.RevitVersion + ": " + ex.Message);
                    MessageBox.Show(this, ex.Message, "Установка IDS IFC Validator", MessageBoxButton.OK, MessageBoxImage.Warning);
                    break;
                }
            }

            // The summary appears only if at least one target succeeded, and the Revit launch hint
            // appears only after an install.
            if (done > 0)
            {
                Log(what + " завершено, версий обработано: " + done + ".");
                if (what == "Установка")
                {
                    Log("Запустите Revit — вкладка «IDS» → «Проверка по IDS» и «Сбор ТЭП».");
                }
            }
            // Runs even after a failure so the statuses and buttons reflect whatever changed
            // before it.
            RefreshState();
        }

        private void OpenFolder()
        {
            // Only the first selected version's folder is opened.
            InstallTarget target = SelectedTargets.FirstOrDefault();
            if (target == null)
            {
                Log("Не выбрана ни одна версия Revit.");
                return;
            }
            try
            {
                // A missing folder is reported in the log instead of opening Explorer on a path
                // that does not exist.
                if (!Directory.Exists(target.AddinsDir))
                {
                    Log("Папка ещё не создана: " + target.AddinsDir);
                    return;
                }
                // The path is wrapped in quotes so a folder name containing spaces reaches
                // Explorer as one argument.
                Process.Start("explorer.exe", "\"" + target.AddinsDir + "\"");
            }
            catch (Exception ex)
            {
                Log("Не удалось открыть папку: " + ex.Message);
            }
        }

        private void Log(string text)
        {
            // Appending and then scrolling keeps the newest line in view.
            _log.AppendText(text + Environment.NewLine);
            _log.ScrollToEnd();
        }

        /// <summary>
        /// Links a version string to its check box and status text; instances exist only inside
        /// _versions.
        /// </summary>
        private sealed class VersionRow
        {
            public string Version;
            public CheckBox Check;
            public TextBlock State;
        }
    }
}
