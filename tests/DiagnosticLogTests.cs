/*
 * Exercises DiagnosticLog inside a Sandbox, so the log file lands under the temporary
 * XDG_CONFIG_HOME at config/IdsIfcValidator/log.txt. The tests check the line format and the rule
 * that trims a large log.
 */
using System.IO;
using System.Linq;
using IdsIfcValidator.Core;
using Xunit;

namespace IdsCoreSetup.Tests
{
    public class DiagnosticLogTests
    {
        [Fact]
        public void Write_AppendsTimestampedLineToAppDataLog()
        {
            using (var box = new Sandbox())
            {
                DiagnosticLog.Write("первая");
                DiagnosticLog.Write("вторая");

                string[] lines = File.ReadAllLines(Path.Combine(box.Root, "config", "IdsIfcValidator", "log.txt"));
                Assert.Equal(2, lines.Length);
                // Each line is a timestamp in yyyy-MM-dd HH:mm:ss form, followed by two spaces and
                // then the message.
                Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}  вторая$", lines[1]);
            }
        }

        [Fact]
        public void Write_TrimsLogPastOneMegabyteToLastFiveHundredLines()
        {
            using (var box = new Sandbox())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DiagnosticLog.LogPath));
                // 600 short lines stay far below one megabyte, so the write only appends, giving
                // 601 lines.
                File.WriteAllLines(DiagnosticLog.LogPath, Enumerable.Range(0, 600).Select(i => i + " коротко"));
                DiagnosticLog.Write("меньше 1 МБ");
                Assert.Equal(601, File.ReadAllLines(DiagnosticLog.LogPath).Length);

                string pad = new string('x', 2000);
                File.WriteAllLines(DiagnosticLog.LogPath, Enumerable.Range(0, 600).Select(i => i + " " + pad));
                DiagnosticLog.Write("после обрезки");

                string[] lines = File.ReadAllLines(DiagnosticLog.LogPath);
                Assert.Equal(501, lines.Length);
                Assert.StartsWith("100 ", lines[0]);
                Assert.EndsWith("после обрезки", lines[500]);
            }
        }
    }
}
