/*
 * Runs the installer's entry point through Sandbox with /silent arguments and checks its exit
 * codes, its console text and the files left on disk. The exit codes seen are 0 for success, 1
 * when Revit is running and 2 for bad arguments or nothing to act on. Each test gets a fresh
 * Sandbox, so ApplicationData and Program Files point into a temporary folder.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace IdsCoreSetup.Tests
{
    /// <summary>IdsCoreSetup.exe /silent — установка и удаление из командной строки.</summary>
    public class SilentTests
    {
        [Fact]
        public void InstallToFolder_CopiesPayloadAndRemovesLegacyPlugins()
        {
            using (var box = new Sandbox())
            {
                string dir = Path.Combine(box.Root, "addins");
                // Seeds a folder and a manifest for each of the two legacy plugin names. The
                // assertion at the end of the test shows that installing deletes both of them.
                foreach (string legacy in new[] { "IfcParamFiller", "FixatorZone" })
                {
                    Directory.CreateDirectory(Path.Combine(dir, legacy));
                    File.WriteAllText(Path.Combine(dir, legacy + ".addin"), "");
                }

                Assert.Equal(0, box.Setup(out string output, "/silent", "/revit:2024", "/dir:" + dir));

                // The manifest refers to the DLL by a path relative to its own folder, written
                // with a backslash.
                Assert.Contains(@"<Assembly>IdsIfcValidator\IdsIfcValidator.dll</Assembly>",
                                File.ReadAllText(Path.Combine(dir, "IdsIfcValidator.addin")));
                // The installed plugin DLL must carry the same FileVersion as the installer
                // assembly.
                Assert.Equal(FileVersionInfo.GetVersionInfo(typeof(IdsIfcValidator.Setup.Installer).Assembly.Location).FileVersion,
                             FileVersionInfo.GetVersionInfo(Path.Combine(dir, "IdsIfcValidator", "IdsIfcValidator.dll")).FileVersion);
                // output is passed as the failure message so a failed check shows what the
                // installer printed.
                Assert.True(File.Exists(Path.Combine(dir, "IdsIfcValidator", "BouncyCastle.Cryptography.dll")), output);
                Assert.Equal(new[] { "IdsIfcValidator", "IdsIfcValidator.addin" },
                             Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).OrderBy(n => n));
            }
        }

        [Fact]
        public void Uninstall_RemovesManifestAndPluginFolder()
        {
            using (var box = new Sandbox())
            {
                string dir = Path.Combine(box.Root, "addins");
                Assert.Equal(0, box.Setup(out string output, "/silent", "/revit:2024", "/dir:" + dir));

                // Uninstalling empties /dir: but leaves the folder itself in place.
                Assert.Equal(0, box.Setup(out output, "/silent", "/uninstall", "/revit:2024", "/dir:" + dir));

                Assert.Empty(Directory.GetFileSystemEntries(dir));

                // без /revit: плагин ищется в папке /dir:, а не в папках Revit
                Assert.Equal(0, box.Setup(out output, "/silent", "/revit:2024", "/dir:" + dir));
                // With no /revit: given, uninstall finds the plugin from /dir: alone and still
                // succeeds.
                Assert.Equal(0, box.Setup(out output, "/silent", "/uninstall", "/dir:" + dir));
                Assert.Empty(Directory.GetFileSystemEntries(dir));
            }
        }

        [Fact]
        public void WithoutRevitKey_InstallsWhereRevitIsFoundAndRemovesWhereInstalled()
        {
            using (var box = new Sandbox())
            {
                // The sandbox has no Revit folder yet, so a bare /silent install finds nothing and
                // exits with 2.
                Assert.Equal(2, box.Setup(out string output, "/silent"));
                Assert.Contains("Revit не найден", output);

                // под Mono Program Files — рабочая папка
                Directory.CreateDirectory(Path.Combine(box.Root, "Autodesk", "Revit 2023"));
                // An empty Revit.exe in Autodesk/Revit 2023 under the working folder is enough for
                // the installer to count version 2023 as present.
                File.WriteAllText(Path.Combine(box.Root, "Autodesk", "Revit 2023", "Revit.exe"), "");
                Assert.Equal(0, box.Setup(out output, "/silent"));
                string addins = Path.Combine(box.Root, "config", "Autodesk", "Revit", "Addins");
                // Only the detected version gets an add-in folder, under ApplicationData
                // redirected to config.
                Assert.Equal(new[] { "2023" }, Directory.GetDirectories(addins).Select(Path.GetFileName));
                Assert.True(File.Exists(Path.Combine(addins, "2023", "IdsIfcValidator.addin")), output);

                Assert.Equal(0, box.Setup(out output, "/silent", "/uninstall"));
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(addins, "2023")));
                // Once the plugin has been removed, a second uninstall has nothing to remove and
                // exits with 2.
                Assert.Equal(2, box.Setup(out output, "/silent", "/uninstall"));
                Assert.Contains("Плагин не найден", output);
            }
        }

        [Fact]
        public void ArgumentErrors_ExitWithTwoBeforeAnyWork()
        {
            using (var box = new Sandbox())
            {
                Assert.Equal(2, box.Setup(out string output, "/silent", "/revit:2019"));
                Assert.Contains("Нет вшитой сборки для версии: 2019. Доступны: 2020, 2021, 2022, 2023, 2024, 2025, 2026", output);

                string dir = Path.Combine(box.Root, "addins");
                // Two versions separated by a semicolon together with /dir: are refused with 2,
                // and the target folder is never created.
                Assert.Equal(2, box.Setup(out output, "/silent", "/revit:2023;2024", "/dir:" + dir));
                Assert.False(Directory.Exists(dir));
            }
        }

        [Fact]
        public void WhileRevitRuns_InstallAndUninstallAreRefused()
        {
            using (var box = new Sandbox())
            {
                string dir = Path.Combine(box.Root, "addins");
                Assert.Equal(0, box.Setup(out string output, "/silent", "/revit:2024", "/dir:" + dir));
                string other = Path.Combine(box.Root, "other");

                string revit = Path.Combine(box.Root, "Revit");
                // Copies /bin/sleep to a file named Revit, which gives the test a process called
                // Revit that lives for 60 seconds. This step works only on a system that has
                // /bin/sleep.
                File.Copy("/bin/sleep", revit);
                using (Process process = Process.Start(revit, "60"))
                {
                    try
                    {
                        // An install while that process runs is refused with 1, before the new
                        // folder is created.
                        Assert.Equal(1, box.Setup(out output, "/silent", "/revit:2024", "/dir:" + other));
                        Assert.Contains("Revit запущен", output);
                        Assert.False(Directory.Exists(other));

                        // An uninstall is refused as well, and the manifest installed earlier
                        // stays in place.
                        Assert.Equal(1, box.Setup(out output, "/silent", "/uninstall", "/revit:2024", "/dir:" + dir));
                        Assert.True(File.Exists(Path.Combine(dir, "IdsIfcValidator.addin")));
                    }
                    finally
                    {
                        // Killing the process in finally stops it from lingering for its full 60
                        // seconds when an assertion fails.
                        process.Kill();
                    }
                }
            }
        }
    }
}
