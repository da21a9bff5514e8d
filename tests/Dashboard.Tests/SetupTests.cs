/*
 * Tests the installer both end to end and piece by piece. The end-to-end tests start the built
 * Installer.exe through ProgramRun in a fresh home folder, which holds Mono's registry, the
 * shortcut, the stubbed task scheduler's files and the install folder. They then check the exit
 * code, the output and the files left behind. The other tests call Install, VersionClass,
 * CommandLineArguments and TranslationHandler directly. Tests that change static state, such as
 * the selected language or the current directory, restore it in finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Common;
using Dashboard.Services.Shared;
using Installer.Core;
using Xunit;

namespace Dashboard.Tests
{
    public class SetupTests
    {
        /// <summary>
        /// Every end-to-end test runs this path, so the installer project must already be built
        /// into its output folder.
        /// </summary>
        private static readonly string SetupExe = Path.Combine(ProgramRun.OutputFolder("001_Installer/src/Installer"), "Installer.exe");

        /// <summary>
        /// Used to seed an installed version and to check that install writes, and uninstall
        /// deletes, the uninstall entry.
        /// </summary>
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\SSD Dashboard";

        /// <summary>A key's folder in Mono's registry under the home ProgramRun gives a program.</summary>
        private static string RegistryKeyFolder(string home, string hive, string key)
        {
            // For example, hive "LocalMachine" and key SOFTWARE\Selletor\SSD Dashboard map to
            // home/registry/LocalMachine/software/selletor/ssd dashboard, because keys are stored
            // lowercased with forward slashes.
            return Path.Combine(home, "registry", hive, key.ToLowerInvariant().Replace('\\', '/'));
        }

        private static string RunSetup(string home, string arguments, int expectedExitCode)
        {
            using (ProgramRun setup = new ProgramRun(SetupExe, arguments, home))
            {
                // The output is the assertion message, so a wrong exit code shows what the
                // installer printed.
                Assert.True(expectedExitCode == setup.WaitForExit(), setup.Output);
                return setup.Output;
            }
        }

        private static void EndTask(string home)
        {
            // Install starts the notification manager as a scheduled task, so this ends it through
            // the schtasks stub and ignores the stub's exit code.
            using (ProgramRun schtasks = new ProgramRun(Path.Combine(ProgramRun.RepositoryFolder, "stubs/schtasks/schtasks"), "/end /tn DashboardNotificationManager", home))
            {
                schtasks.WaitForExit();
            }
        }

        [Fact]
        public void InstallPutsTheDashboardInPlaceAndStartsTheService()
        {
            string home = ProgramRun.NewHome();
            // The Azeroth HAL's registration, which its setup removes where no Azeroth device is recorded
            Directory.CreateDirectory(RegistryKeyFolder(home, "ClassesRoot", @"CLSID\{109DC3E4-B9FF-4AF3-9008-AB13705D4E5F}\Instance\{E9BBD754-6CF4-492E-BA89-782177A2771B}\Instance\{D37DAC4A-CEDC-453D-8659-6AD9451C9AA8}"));
            // The try block makes sure the started service is ended even when an assertion fails.
            try
            {
                string output = RunSetup(home, "", 0);
                Assert.EndsWith("InstallSuccessScreen", output);
                // The prerequisite installers are stubs that print the arguments they were given.
                Assert.Contains("VC_redist.x86.exe ran with arguments: /quiet /norestart", output);
                Assert.Contains("loki_hal_setup.exe ran with arguments: /install /quiet /norestart", output);
                Assert.Contains("azeroth_hal_setup.exe ran with arguments: /uninstall /quiet /norestart", output);

                string installFolder = Path.Combine(home, "Selletor", "SSD Dashboard");
                foreach (string file in new[] { "Dashboard.exe", "DashboardNotificationManager.exe", "Installer.exe" })
                {
                    Assert.True(File.Exists(Path.Combine(installFolder, file)), file);
                }
                // The shortcut is a text file in the home folder, and its Target line must point
                // at the installed Dashboard.exe.
                Assert.Contains("Target=" + Path.Combine(installFolder, "Dashboard.exe"), File.ReadAllText(Path.Combine(home, "SSD Dashboard.lnk")));
                // The uninstall entry's command line reruns the installed Installer.exe with
                // -uninstall.
                Assert.Contains(Path.Combine(installFolder, "Installer.exe") + " -uninstall", File.ReadAllText(Path.Combine(RegistryKeyFolder(home, "LocalMachine", UninstallKey), "values.xml")));

                // The pid file is written when the task starts, and a process that has not exited
                // shows the service is running.
                int servicePid = int.Parse(File.ReadAllText(Path.Combine(home, "tasks", "DashboardNotificationManager.pid")));
                Assert.False(Process.GetProcessById(servicePid).HasExited);
            }
            finally
            {
                EndTask(home);
            }
        }

        [Fact]
        public void UninstallRemovesWhatTheInstallPut()
        {
            string home = ProgramRun.NewHome();
            // The pid is read right after install, because uninstall removes the task's files.
            RunSetup(home, "", 0);
            int servicePid = int.Parse(File.ReadAllText(Path.Combine(home, "tasks", "DashboardNotificationManager.pid")));

            string output = RunSetup(home, "-uninstall", 0);

            Assert.EndsWith("UninstallSuccessScreen", output);
            Assert.Contains("Removing toast notifications", output);
            // GetProcessById throws ArgumentException when no process has that id, which shows
            // uninstall stopped the service.
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(servicePid));
            Assert.False(File.Exists(Path.Combine(home, "tasks", "DashboardNotificationManager.cmd")));
            Assert.False(Directory.Exists(Path.Combine(home, "Selletor")));
            Assert.False(File.Exists(Path.Combine(home, "SSD Dashboard.lnk")));
            Assert.False(Directory.Exists(RegistryKeyFolder(home, "LocalMachine", UninstallKey)));
            Assert.False(Directory.Exists(RegistryKeyFolder(home, "LocalMachine", @"SOFTWARE\Selletor\SSD Dashboard")));
        }

        [Fact]
        public void ANewerInstalledVersionStopsTheSetupBeforeItChangesAnything()
        {
            string home = ProgramRun.NewHome();
            Directory.CreateDirectory(RegistryKeyFolder(home, "LocalMachine", UninstallKey));
            // Seeds an installed Version of 9.0, which VersionClass ranks above 7.2.2.2.
            File.WriteAllText(Path.Combine(RegistryKeyFolder(home, "LocalMachine", UninstallKey), "values.xml"), "<values><value name=\"Version\" type=\"string\">9.0</value></values>");

            Assert.Equal("NewerVersionInstalledScreen: SSD Dashboard 9.0 is installed", RunSetup(home, "", 1));
            // No install folder means the setup stopped before copying anything.
            Assert.False(Directory.Exists(Path.Combine(home, "Selletor")));
        }

        [Fact]
        public void UninstallWithNothingInstalledSaysSo()
        {
            string output = RunSetup(ProgramRun.NewHome(), "-uninstall", 0);
            Assert.Contains("Nothing to uninstall. Dashboard is not installed.", output);
        }

        [Fact]
        public void AnInstallFolderThatCannotBeCreatedEndsOnTheErrorScreen()
        {
            string home = ProgramRun.NewHome();
            // A plain file named Selletor blocks creation of the Selletor\SSD Dashboard folder,
            // giving error 0x1d, and the reported path ends with a separator.
            File.WriteAllText(Path.Combine(home, "Selletor"), "");
            string output = RunSetup(home, "", 1);
            Assert.EndsWith("InstallErrorScreen: Error 0x1d: the folder " + Path.Combine(home, "Selletor", "SSD Dashboard") + Path.DirectorySeparatorChar + " cannot be created.", output);
        }

        [Fact]
        public void AnArchiveEntryOutsideTheInstallFolderIsRejected()
        {
            string home = ProgramRun.NewHome();
            string archive = Path.Combine(home, "Dashboard.zip");
            using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            {
                zip.CreateEntry("Dashboard.exe");
                // The "../" entry would resolve outside the target folder.
                zip.CreateEntry("../outside.txt");
            }

            Assert.Throws<InvalidDataException>(() => Install.ExtractDashboardArchive(archive, Path.Combine(home, "install")));
            // Checks that nothing was written outside the target folder before the exception.
            Assert.False(File.Exists(Path.Combine(home, "outside.txt")));
        }

        [Fact]
        public void AnArchiveThatDoesNotMatchItsChecksumStopsTheInstall()
        {
            // English is selected so the message matches the expected English text, "custom:"
            // prefix included.
            TranslationHandler.SelectedLanguageCode = "en-US";
            string currentDirectory = Directory.GetCurrentDirectory();
            Directory.CreateDirectory(Globals.DashboardFolder);
            File.WriteAllText(Globals.DashboardFolder + Globals.DashboardZip, "not the payload");
            try
            {
                // The install verifies from the install folder, as BeginInstall sets it.
                Directory.SetCurrentDirectory(Globals.DashboardFolder);
                // VerifyChecksum is a private instance method, so it is reached through
                // reflection.
                MethodInfo verifyChecksum = typeof(Install).GetMethod("VerifyChecksum", BindingFlags.Instance | BindingFlags.NonPublic);
                // Invoke wraps the thrown exception in TargetInvocationException, so the assertion
                // reads its InnerException.
                Exception error = Assert.Throws<TargetInvocationException>(() => verifyChecksum.Invoke(new Install("English"), null)).InnerException;
                Assert.Equal("custom:Error 0x20: SSD Dashboard 7.2.2.2 could not be installed.", error.Message);
            }
            finally
            {
                // The original directory is restored before WDFolder is deleted, so later tests do
                // not run from a removed folder.
                Directory.SetCurrentDirectory(currentDirectory);
                Directory.Delete(Globals.WDFolder, true);
            }
        }

        [Fact]
        public void VersionsCompareByTheirNumbers()
        {
            // The parts compare as numbers, not text.
            Assert.Equal(1, new VersionClass("9.0").Compare(new VersionClass("7.2.2.2")));
            // In 7.2 against 7.10, 2 is less than 10, so the result is -1, although "7.2" sorts
            // after "7.10" as text.
            Assert.Equal(-1, new VersionClass("7.2.2.2").Compare(new VersionClass("7.10")));
            // When all shared parts are equal, the version with fewer parts is the lower one.
            Assert.Equal(-1, new VersionClass("7.2").Compare(new VersionClass("7.2.1")));
            Assert.Equal(0, new VersionClass("7.2.2.2").Compare(new VersionClass("7.2.2.2")));
        }

        [Fact]
        public void ArgumentsAreQuotedSoThatEachStaysWhole()
        {
            // Each argument is quoted, inner quotes are escaped with a backslash, and a trailing
            // backslash is doubled so it does not escape the closing quote.
            Assert.Equal("\"C:\\Program Files\\a b.exe\" \"-uninstall\" \"say \\\"hi\\\"\" \"C:\\dir\\\\\"",
                CommandLineArguments.Join(new[] { @"C:\Program Files\a b.exe", "-uninstall", "say \"hi\"", @"C:\dir\" }));
        }

        [Fact]
        public void SetupMessagesComeInTheSelectedLanguage()
        {
            // The selected language is static and shared with other tests.
            TranslationHandler.SelectedLanguageCode = "ja-JP";
            try
            {
                Assert.Equal("エラー 0x1d: フォルダー /opt/Selletor を作成できません。", TranslationHandler.GetStringAndFormat("ERROR_CANNOT_CREATE_FOLDER", "0x1d", "/opt/Selletor"));
            }
            finally
            {
                // English is restored, because other tests expect English messages.
                TranslationHandler.SelectedLanguageCode = "en-US";
            }
        }
    }
}
