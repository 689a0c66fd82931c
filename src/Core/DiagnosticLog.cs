/*
 * Appends timestamped lines to a log file under the roaming application-data folder. A
 * process-wide lock serialises the steps, and every exception is swallowed so logging can never
 * fail a caller. Before each append, a file that has reached 1 MB is cut down to its last 500
 * lines. WriteException and WriteStartup only format text and pass it through Write.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace IdsIfcValidator.Core
{
    /// <summary>Диагностический журнал плагина: %APPDATA%\IdsIfcValidator\log.txt.</summary>
    internal static class DiagnosticLog
    {
        /// <summary>
        /// Trimming and appending both happen under this lock, so one thread cannot rewrite the
        /// file while another thread appends to it.
        /// </summary>
        private static readonly object Lock = new object();
        private const long MaxBytes = 1024 * 1024; // 1 МБ — старая история выбрасывается

        public static string LogPath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Branding.DataFolder, "log.txt");

        public static void Write(string message)
        {
            // Any failure here, such as a locked file or a missing permission, is dropped
            // silently, so the line is lost but the caller is not affected.
            try
            {
                lock (Lock)
                {
                    string path = LogPath;
                    string dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    // The trim runs before the append, so the new line always lands after the kept
                    // tail.
                    TrimIfHuge(path);
                    string line = string.Format(
                        System.Globalization.CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss}  {1}",
                        DateTime.Now, message);
                    File.AppendAllText(path, line + Environment.NewLine, new UTF8Encoding(true));
                }
            }
            catch { }
        }

        public static void WriteException(string context, Exception ex)
        {
            // Concatenating the exception calls its ToString, so the type, message, inner
            // exceptions and stack trace all go into one log entry.
            Write("ОШИБКА [" + context + "]: " + ex);
        }

        /// <summary>Первая строка журнала при запуске: версия плагина и сборки.</summary>
        public static void WriteStartup(string revitVersionInfo)
        {
            var asm = Assembly.GetExecutingAssembly();
            // Location is the path of the loaded assembly file, so the log shows which copy of the
            // plugin was loaded.
            Write("=== Запуск: плагин " + asm.GetName().Version + ", сборка " + asm.Location);
            Write("    Revit: " + revitVersionInfo);
        }

        private static void TrimIfHuge(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                if (new FileInfo(path).Length < MaxBytes) return;
                string[] lines = File.ReadAllLines(path);
                // The Math.Min keeps short files whole. For example, a 12,000-line file copies
                // indexes 11,500 to 11,999, while a file of 300 very long lines keeps all 300.
                string[] keep = new string[Math.Min(lines.Length, 500)];
                Array.Copy(lines, lines.Length - keep.Length, keep, 0, keep.Length);
                // The whole file is rewritten with only the kept lines. A failure leaves the old
                // file in place and the caller still appends.
                File.WriteAllLines(path, keep, new UTF8Encoding(true));
            }
            catch { }
        }
    }
}
