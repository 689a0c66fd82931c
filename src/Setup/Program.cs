/*
 * Runs as an executable with three modes chosen from the command line: /update, then /silent, and
 * otherwise the WPF wizard. Silent mode turns the switches into a list of Revit versions, builds
 * one InstallTarget per version and calls Installer.Install or Uninstall for each one, so failures
 * become the exit code. Update mode shows an UpdateWindow on the UI thread while a worker thread
 * waits for Revit to exit. The worker then reinstalls every version and scope where the plugin DLL
 * is found and writes a separate update log. InstallTarget maps version, scope and an optional
 * folder override to paths. Installer writes embedded resources to those paths, removes older
 * standalone plugins and reports a copy in the other scope.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using IdsIfcValidator.Core;
using IdsIfcValidator.UI;

namespace IdsIfcValidator.Setup
{
    /// <summary>Точка входа установщика и обработчик фонового обновления.
    ///
    /// Обычный запуск — мастер установки (WPF).
    /// Запуск с ключом /silent — тихая установка или удаление.
    /// Запуск с ключом /update — фоновое обновление:
    /// дождаться закрытия Revit → обновить плагин во всех версиях Revit, где он установлен.
    /// Все подробности — в журнале обновления, ошибка в одной версии не обрывает обновление остальных.</summary>
    internal static class Program
    {
        /// <summary>
        /// With -1 the process attaches to its parent's console, so Console output from silent mode
        /// shows up in the prompt that launched it.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int processId);

        [STAThread]
        private static int Main(string[] args)
        {
            // Matching is exact and ignores case, so /UPDATE works but /update:x does not. /update
            // is tested first and wins when both switches are given.
            if (args.Any(a => a.Equals("/update", StringComparison.OrdinalIgnoreCase)))
                return RunUpdate();
            if (args.Any(a => a.Equals("/silent", StringComparison.OrdinalIgnoreCase)))
                return RunSilent(args);
            return RunWizard();
        }

        /// <summary>Мастер установки. Отдельный метод: Mono без WPF компилирует Main целиком,
        /// и тихий режим не должен зависеть от PresentationFramework.</summary>
        private static int RunWizard()
        {
            // app.Run returns the application exit code once the window closes.
            var app = new System.Windows.Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            return app.Run(new SetupWindow());
        }

        private static int RunSilent(string[] args)
        {
            // An exception from the native call is ignored, and installation goes on without a
            // visible console.
            try { AttachConsole(-1); } catch { }
            bool uninstall = args.Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase));
            bool allUsers = args.Any(a => a.Equals("/allusers", StringComparison.OrdinalIgnoreCase));
            // Both values are null when the switch is absent.
            string customDir = GetPrefixedArg(args, "/dir:");
            string versionArg = GetPrefixedArg(args, "/revit:");

            // On error the list is empty and resolveError holds the message.
            List<string> versions = ResolveVersions(versionArg, uninstall, allUsers, customDir, out string resolveError);
            if (resolveError != null)
            {
                Console.Error.WriteLine(resolveError);
                // Exit code 2 means nothing could be resolved and nothing was attempted. Exit code
                // 1, below, means at least one version failed.
                return 2;
            }
            // /dir: replaces the whole add-ins folder, including its version part, so several
            // versions would overwrite the same DLL and manifest.
            if (customDir != null && versions.Count > 1)
            {
                Console.Error.WriteLine("Ключ /dir: можно использовать только с одной версией: /revit:2024");
                return 2;
            }

            int failed = 0;
            // Each version is handled on its own: an exception is printed and counted, and the
            // loop moves on to the next version.
            foreach (string v in versions)
            {
                var target = new InstallTarget { RevitVersion = v, AllUsers = allUsers, CustomAddinsDir = customDir };
                try
                {
                    if (uninstall) Installer.Uninstall(target, Console.WriteLine);
                    else Installer.Install(target, Console.WriteLine);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Revit " + v + ": " + e.Message);
                    failed++;
                }
            }
            // For example, three versions with one failure give exit code 1.
            return failed != 0 ? 1 : 0;
        }

        private static int RunUpdate()
        {
            // This log sits in local, not roaming, application data and is separate from the
            // diagnostic log.
            string logPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Branding.DataFolder, "updates", "update.log");
            Directory.CreateDirectory(Path.GetDirectoryName(logPath));
            // The same callback is passed to Installer.Install, so installer messages land in this
            // file. Write failures are ignored.
            Action<string> log = text =>
            {
                try { File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine); }
                catch { }
            };

            // Explicit shutdown keeps the application alive when the window closes while the
            // worker is still running. Only the two app.Shutdown calls below end it.
            var app = new System.Windows.Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var window = new UpdateWindow(Installer.PluginVersion);
            bool finished = false;
            int exitCode = 0;
            // If the user closes the window before the work ends, this handler does nothing. The
            // worker's dispatcher callback then sees the window hidden and shuts down.
            window.Closed += (s, e) => { if (finished) app.Shutdown(exitCode); };

            // Waiting and installing run off the UI thread, so the window keeps responding. As a
            // foreground thread, it keeps the process alive until it returns.
            var worker = new Thread(() =>
            {
                // exitCode is assigned before finished is set, so the Closed handler never reads
                // an unset code once finished is true.
                exitCode = UpdateWork(window, log);
                finished = true;
                // если окно не показывалось (IsVisible=false), Closed не придёт — закрываем сами
                window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // This runs on the UI thread. If the window is still visible, shutdown is left
                    // to the Closed handler when the user closes it.
                    if (!window.IsVisible) app.Shutdown(exitCode);
                }));
            }) { IsBackground = false };

            // Starting on Loaded means the window and its dispatcher exist before the worker's
            // first Report call.
            window.Loaded += (s, e) => worker.Start();
            app.Run(window);
            // app.Run's own return value is dropped. The same exitCode was passed to Shutdown.
            return exitCode;
        }

        private static int UpdateWork(UpdateWindow window, Action<string> log)
        {
            try
            {
                log("Обновление до " + Installer.PluginVersion + ": жду закрытия Revit");
                window.Report("Жду закрытия Revit…", -1);
                // The loop polls every 3 seconds for up to 4 hours, about 4,800 checks, then gives
                // up with exit code 3.
                var deadline = DateTime.Now.AddHours(4);
                while (Installer.IsRevitRunning())
                {
                    if (DateTime.Now > deadline)
                    {
                        log("Revit не закрылся за 4 часа — обновление отложено");
                        window.Failed("Revit не закрылся за 4 часа — обновление будет в следующий раз.");
                        return 3;
                    }
                    Thread.Sleep(3000);
                }
                window.Report("Revit закрыт, начинаю установку…", 0.05);
                Thread.Sleep(2000);

                var targets = new List<InstallTarget>();
                // The per-user scope is scanned first, then all users, across every supported
                // version. A target is kept only where the DLL already exists, so the update never
                // adds the plugin to a version that lacked it, and can update both scopes of one
                // version.
                foreach (bool allUsers in new[] { false, true })
                    foreach (string v in Installer.SupportedRevitVersions)
                    {
                        var t = new InstallTarget { RevitVersion = v, AllUsers = allUsers };
                        if (Installer.InstalledVersion(t) != null) targets.Add(t);
                    }
                if (targets.Count == 0)
                {
                    log("Плагин не найден ни в одной папке надстроек — обновлять нечего");
                    window.Failed("Плагин не найден ни в одной версии Revit — обновлять нечего.");
                    // Exit code 2 means there was nothing to update.
                    return 2;
                }

                int failed = 0;
                for (int i = 0; i < targets.Count; i++)
                {
                    var target = targets[i];
                    string scope = target.AllUsers ? " (для всех пользователей)" : "";
                    // The old version is read before Install overwrites the DLL, so the log shows
                    // the version before and after.
                    string before = Installer.InstalledVersion(target);
                    // Progress is 0.1 + 0.9·i/count. For example, with 4 targets it reports 0.1,
                    // 0.325, 0.55 and 0.775, done in double arithmetic because 0.9·i is a double.
                    window.Report("Обновляю Revit " + target.RevitVersion + scope + "…", 0.1 + 0.9 * i / targets.Count);
                    try
                    {
                        // Install throws if Revit has been started again in the meantime. The
                        // catch below counts that target as failed and continues.
                        Installer.Install(target, log);
                        log("Revit " + target.RevitVersion + scope + ": " + before + " → " + Installer.PluginVersion);
                    }
                    catch (Exception e)
                    {
                        log("Revit " + target.RevitVersion + scope + ": не обновлён — " + e.Message);
                        failed++;
                    }
                }
                log("Готово: обновлено " + (targets.Count - failed) + ", ошибок " + failed);
                if (failed == 0)
                {
                    window.Done("Готово — можно запускать Revit.");
                    return 0;
                }
                // A partial success ends with exit code 1 and the count of updated targets.
                window.Failed("Обновлено " + (targets.Count - failed) + " из " + targets.Count +
                              ". Подробности — в журнале обновления.");
                return 1;
            }
            catch (Exception e)
            {
                // This catches anything thrown outside the per-target loop, such as an error while
                // the window reports progress.
                log("Обновление прервано: " + e.Message);
                window.Failed("Обновление прервано: " + e.Message);
                return 1;
            }
        }

        /// <summary>Какие версии ставить: из ключа /revit:, иначе — все версии с найденным Revit
        /// (при удалении — все версии, где установлен плагин).</summary>
        private static List<string> ResolveVersions(string arg, bool uninstall, bool allUsers, string customDir, out string error)
        {
            error = null;
            // A value that is only whitespace falls through to detection. For example, "2023;
            // 2024" becomes ["2023", "2024"], "2019" returns an error listing the available
            // versions, and duplicates are not removed.
            if (!string.IsNullOrWhiteSpace(arg))
            {
                var list = arg.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(v => v.Trim()).ToList();
                var unknown = list.Where(v => !Installer.SupportedRevitVersions.Contains(v)).ToList();
                if (unknown.Count > 0)
                {
                    error = "Нет вшитой сборки для версии: " + string.Join(", ", unknown) +
                            ". Доступны: " + string.Join(", ", Installer.SupportedRevitVersions);
                    return new List<string>();
                }
                return list;
            }

            // Without /revit:, installing targets versions whose Revit.exe exists, while
            // uninstalling targets versions whose plugin DLL exists in the chosen scope, or in the
            // /dir: folder: that folder has no version in its path, so one version stands for it.
            var candidates = uninstall && !string.IsNullOrWhiteSpace(customDir)
                ? Installer.SupportedRevitVersions.Take(1)
                : Installer.SupportedRevitVersions;
            var found = candidates.Where(v =>
                uninstall
                    ? Installer.InstalledVersion(new InstallTarget { RevitVersion = v, AllUsers = allUsers, CustomAddinsDir = customDir }) != null
                    : Installer.FindRevitExe(v) != null).ToList();
            // An empty result makes RunSilent exit with code 2.
            if (found.Count == 0)
                error = uninstall
                    ? "Плагин не найден ни в одной папке надстроек."
                    : "Revit не найден. Укажите версию явно: /revit:2024";
            return found;
        }

        /// <summary>
        /// The first matching argument wins, and surrounding quotes are stripped, so /dir:"D:\Add
        /// ins" gives D:\Add ins.
        /// </summary>
        private static string GetPrefixedArg(string[] args, string prefix)
        {
            foreach (string a in args)
                if (a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return a.Substring(prefix.Length).Trim().Trim('"');
            return null;
        }
    }

    /// <summary>Куда ставить .addin и папку плагина.</summary>
    internal sealed class InstallTarget
    {
        /// <summary>
        /// This is the name of the embedded DLL prefix, not of the installed file.
        /// </summary>
        public const string ResPrefix = "IdsIfcValidator"; // под-префикс вшитой сборки: "IdsIfcValidator.<версия Revit>.dll"
        public const string FolderName = "IdsIfcValidator";
        public const string AddinName = "IdsIfcValidator.addin";
        public const string DllName = "IdsIfcValidator.dll";

        public string RevitVersion { get; set; }

        /// <summary>Установка в ProgramData (все пользователи машины) вместо профиля пользователя.</summary>
        public bool AllUsers { get; set; }

        /// <summary>Переопределение папки .addin (тихий режим, /dir:)</summary>
        public string CustomAddinsDir { get; set; }

        /// <summary>
        /// A custom folder bypasses both version and scope. Otherwise the root is ProgramData for
        /// all users or the roaming application-data folder for one user, followed by the Revit
        /// Addins\&lt;version&gt; folder.
        /// </summary>
        public string AddinsDir
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(CustomAddinsDir)) return CustomAddinsDir;
                string root = AllUsers
                    ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                    : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(root, "Autodesk", "Revit", "Addins", RevitVersion);
            }
        }

        /// <summary>
        /// Every path derives from AddinsDir, so /dir: moves the manifest, the plugin folder and
        /// both DLLs together.
        /// </summary>
        public string PluginDir => Path.Combine(AddinsDir, FolderName);
        public string ManifestPath => Path.Combine(AddinsDir, AddinName);
        public string DllPath => Path.Combine(PluginDir, DllName);
        public string BouncyCastlePath => Path.Combine(PluginDir, "BouncyCastle.Cryptography.dll");
    }

    /// <summary>
    /// Stateless operations: each one computes paths from an InstallTarget and copies resources
    /// embedded in the running assembly.
    /// </summary>
    internal static class Installer
    {
        /// <summary>Версии Revit, под которые есть вшитые сборки</summary>
        public static readonly string[] SupportedRevitVersions = { "2020", "2021", "2022", "2023", "2024", "2025", "2026" };

        /// <summary>Старые установки (до объединения в IDS Core): .addin + папка плагина.
        /// Удаляются при установке/обновлении — пользователю не нужно вручную убирать
        /// отдельные плагины, чтобы новая установка не удваивала кнопки.</summary>
        private static readonly string[][] LegacyPlugins =
        {
            new[] { "IfcParamFiller.addin", "IfcParamFiller", "заполнение параметров из XLSX" },
            new[] { "FixatorZone.addin", "FixatorZone", "Fixator Zone" }
        };

        /// <summary>С Revit 2025 Autodesk перешёл на .NET 8 — 2020–2024 на .NET Framework 4.8.
        /// Имя — для строки в журнале установки.</summary>
        public static string Runtime(string revitVersion) =>
            string.CompareOrdinal(revitVersion, "2025") < 0 ? ".NET Framework 4.8" : ".NET 8";

        /// <summary>Версия плагина — как в заголовке окна и журнале обновления
        /// (InformationalVersion без хэша коммита после «+»).</summary>
        public static string PluginVersion
        {
            get
            {
                // If the informational attribute is missing, the assembly version is used.
                string v = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                    ?.InformationalVersion ?? Assembly.GetExecutingAssembly().GetName().Version.ToString();
                int plus = v.IndexOf('+');
                // For example, "1.4.0+abc123" becomes "1.4.0". A '+' in the first position is left
                // as is.
                return plus > 0 ? v.Substring(0, plus) : v;
            }
        }

        public static string FindRevitExe(string version)
        {
            string[] candidates =
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                             "Autodesk", "Revit " + version, "Revit.exe"),
                Path.Combine(@"C:\Program Files\Autodesk", "Revit " + version, "Revit.exe")
            };
            // The first existing candidate is returned. null means neither exists, which
            // ResolveVersions treats as Revit not installed.
            return candidates.FirstOrDefault(File.Exists);
        }

        /// <summary>Revit запущен прямо сейчас (файлы установки будут заняты)</summary>
        public static bool IsRevitRunning()
        {
            // If the process list cannot be read, the result is false and installation proceeds.
            try { return Process.GetProcessesByName("Revit").Length > 0; }
            catch { return false; }
        }

        /// <summary>Версия установленной DLL или null, если в этой папке плагина нет</summary>
        public static string InstalledVersion(InstallTarget target)
        {
            try
            {
                // null means not installed. A DLL without version info returns "?", which
                // UpdateWork and ResolveVersions still count as installed.
                if (!File.Exists(target.DllPath)) return null;
                var info = FileVersionInfo.GetVersionInfo(target.DllPath);
                return string.IsNullOrEmpty(info.FileVersion) ? "?" : info.FileVersion;
            }
            catch { return null; }
        }

        public static void Install(InstallTarget target, Action<string> log)
        {
            // This check runs on every call, so in silent mode each version fails with this
            // message while Revit is open.
            if (IsRevitRunning())
                throw new InvalidOperationException(
                    "Revit запущен. Закройте Revit и повторите установку — файл плагина занят.");

            // Creating the plugin folder also creates any missing parent add-ins folder.
            Directory.CreateDirectory(target.PluginDir);
            log("Revit " + target.RevitVersion + " → " + target.PluginDir);

            // ставится сборка под выбранную версию Revit
            WriteResource(InstallTarget.ResPrefix + "." + target.RevitVersion + ".dll", target.DllPath);
            log("Скопировано: " + InstallTarget.DllName + " (сборка под Revit " + target.RevitVersion + ", " +
                Runtime(target.RevitVersion) + ")");

            // Each Revit version has its own embedded copy, but it is always written under the
            // same file name.
            WriteResource("BouncyCastle." + target.RevitVersion + ".dll", target.BouncyCastlePath);
            log("Скопировано: BouncyCastle.Cryptography.dll (проверка лицензии)");

            // The manifest is written after both DLLs, so if either DLL write throws, no manifest
            // is left pointing at a missing assembly.
            WriteResource(InstallTarget.AddinName, target.ManifestPath);
            log("Скопировано: " + InstallTarget.AddinName);

            // Cleanup and the duplicate report run only after all three files were written
            // successfully.
            RemoveLegacyPlugins(target, log);
            ReportDuplicateInstalls(target, log);
        }

        /// <summary>Удаляет установки плагинов, вошедших в IDS Core (отдельных больше нет) —
        /// иначе кнопки в ленте задвоятся.</summary>
        private static void RemoveLegacyPlugins(InstallTarget target, Action<string> log)
        {
            // Each entry holds the manifest file name, the folder name and a display name for the
            // log. Its own try means one failed deletion neither stops the other entries nor fails
            // the install.
            foreach (string[] legacy in LegacyPlugins)
            {
                string manifest = Path.Combine(target.AddinsDir, legacy[0]);
                string folder = Path.Combine(target.AddinsDir, legacy[1]);
                try
                {
                    // When neither the manifest nor the folder exists, nothing is logged.
                    if (!File.Exists(manifest) && !Directory.Exists(folder)) continue;
                    if (File.Exists(manifest)) File.Delete(manifest);
                    if (Directory.Exists(folder)) Directory.Delete(folder, true);
                    log("Удалена отдельная установка «" + legacy[2] + "» — теперь она входит в IDS Core");
                }
                catch (Exception ex)
                {
                    log("Внимание: не удалось удалить старую установку «" + legacy[2] + "» (" + manifest +
                        "): " + ex.Message + ". Удалите её вручную, иначе кнопки задвоятся.");
                }
            }
        }

        public static void Uninstall(InstallTarget target, Action<string> log)
        {
            if (IsRevitRunning())
                throw new InvalidOperationException(
                    "Revit запущен. Закройте Revit и повторите удаление — файл плагина занят.");

            // Only this target's scope and folder are touched. Finding nothing is logged, not
            // treated as an error, while delete exceptions propagate to the caller.
            bool removed = false;
            if (File.Exists(target.ManifestPath))
            {
                File.Delete(target.ManifestPath);
                log("Удалён манифест: " + target.ManifestPath);
                removed = true;
            }
            if (Directory.Exists(target.PluginDir))
            {
                Directory.Delete(target.PluginDir, true);
                log("Удалена папка: " + target.PluginDir);
                removed = true;
            }
            if (!removed) log("Плагин в этой папке не найден — удалять нечего.");
        }

        /// <summary>Манифест той же версии Revit в другой области установки (для всех пользователей
        /// или только для текущего) — Revit грузит оба, кнопки удваиваются.</summary>
        public static List<string> FindDuplicateInstalls(InstallTarget current)
        {
            var result = new List<string>();
            // та же версия в противоположной области установки
            var opposite = new InstallTarget { RevitVersion = current.RevitVersion, AllUsers = !current.AllUsers };
            // The opposite target is built without CustomAddinsDir, so it always points at a
            // standard folder. The path comparison keeps a /dir: aimed at that same folder from
            // being reported as its own duplicate.
            if (!string.Equals(opposite.ManifestPath, current.ManifestPath, StringComparison.OrdinalIgnoreCase)
                && File.Exists(opposite.ManifestPath))
                result.Add(opposite.ManifestPath);
            return result;
        }

        private static void ReportDuplicateInstalls(InstallTarget target, Action<string> log)
        {
            // The duplicate is only logged; nothing is deleted.
            foreach (string path in FindDuplicateInstalls(target))
                log("Внимание: для Revit " + target.RevitVersion + " есть вторая копия плагина — " +
                    path + " (лучше удалить одну)");
        }

        /// <summary>Копирует встроенный файл в destination.</summary>
        private static void WriteResource(string resourceName, string destination)
        {
            // The resource name must match exactly, including case, or the stream is null and
            // FileNotFoundException is thrown.
            using (Stream res = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (res == null)
                    throw new FileNotFoundException("Во вшитых ресурсах нет " + resourceName);
                string dir = Path.GetDirectoryName(destination);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // File.Create truncates an existing file, so a reinstall fully replaces the old
                // DLL or manifest.
                using (FileStream fs = File.Create(destination))
                    res.CopyTo(fs);
            }
        }
    }
}
