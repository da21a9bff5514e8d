using Common;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;

namespace Dashboard.Services.Shared
{
    /// <summary>
    /// Written to the registry to track progress; 0 is the "not installed" value the uninstaller
    /// checks with IsInstalled() &lt;= 0.
    /// </summary>
    public enum INSTALL_STATE
    {
        INSTALL_UNDEFINED = 0,
        INSTALL_BEGIN_INSTALL,
        INSTALL_BEGIN_UNINSTALL,
        INSTALL_FINISH_INSTALL,
        INSTALL_FINISH_UNINSTALL
    }

    public enum BackgroundType
    {
        Dark = 0,
        Splash = 1
    }

    public static class Globals
    {
        public const string DashboardDisplayName = "SSD Dashboard";
        public const string InstallerDbVersion = CommonGlobals.SETUP_VERSION;
        public const string DashboardZip = "Dashboard.zip";
        public const string DashboardChecksum = "DashboardChecksum.txt";
        public const string DashboardExe = "Dashboard.exe";
        private const string CompanyName = "Selletor";

        // Folders are read once, before the install changes the current directory.
        public static readonly string WDFolder = Path.Combine(SystemFolder(Environment.SpecialFolder.ProgramFiles), CompanyName);
        public static readonly string WDDashboardFolder = Path.Combine(WDFolder, DashboardDisplayName);
        /// <summary>
        /// Ends in a separator: callers append file names.
        /// </summary>
        public static readonly string DashboardFolder = WDDashboardFolder + Path.DirectorySeparatorChar;
        public static readonly string SetupPath = Assembly.GetExecutingAssembly().Location;
        public static readonly string SetupName = Path.GetFileName(SetupPath);
        private static readonly string desktopPath = SystemFolder(Environment.SpecialFolder.CommonDesktopDirectory) + Path.DirectorySeparatorChar;
        private static readonly string startMenuPath = SystemFolder(Environment.SpecialFolder.CommonPrograms) + Path.DirectorySeparatorChar;

        public static string GetDesktopPath()
        {
            return desktopPath;
        }

        public static string GetStartMenuPath()
        {
            return startMenuPath;
        }

        public static string GetDesktopIconName()
        {
            return DashboardDisplayName + ".lnk";
        }

        /// <summary>
        /// Runs a command line, its program first (quoted where it holds spaces), and waits for it.
        /// Throws when the program can't start; an exit code is only logged.
        /// </summary>
        public static void CallSystem(string commandLine)
        {
            string program;
            string arguments;
            if (commandLine.StartsWith("\""))
            {
                int programEnd = commandLine.IndexOf('"', 1);
                program = commandLine.Substring(1, programEnd - 1);
                arguments = commandLine.Substring(programEnd + 1).Trim();
            }
            else
            {
                int programEnd = commandLine.IndexOf(' ');
                program = programEnd < 0 ? commandLine : commandLine.Substring(0, programEnd);
                arguments = programEnd < 0 ? "" : commandLine.Substring(programEnd + 1).Trim();
            }

            Console.WriteLine("Running " + commandLine);
            using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, CreateNoWindow = true }))
            {
                process.WaitForExit();
                Console.WriteLine(program + " exited with code " + process.ExitCode);
            }
        }

        public static void KillProcess(string exeName)
        {
            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeName)))
            {
                try
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to end " + exeName + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Removes the service's logs and, when removeCompanyFolder is set, the company's data
        /// folder once nothing else is in it. What can't be deleted is logged and skipped.
        /// </summary>
        public static void CleanupCompanyFolder(bool removeCompanyFolder)
        {
            string companyDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), CompanyName);
            string logsFolder = Path.Combine(companyDataFolder, "Logs");
            DeleteFolder(Path.Combine(logsFolder, DashboardDisplayName), true);
            if (removeCompanyFolder)
            {
                DeleteFolder(logsFolder, false);
                DeleteFolder(companyDataFolder, false);
            }
        }

        /// <summary>
        /// Without withContent, only an empty folder is deleted.
        /// </summary>
        private static void DeleteFolder(string folder, bool withContent)
        {
            try
            {
                if (Directory.Exists(folder) && (withContent || !Directory.EnumerateFileSystemEntries(folder).Any()))
                {
                    Directory.Delete(folder, withContent);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Console.WriteLine("Failed to delete " + folder + ": " + ex.Message);
            }
        }

        /// <summary>
        /// A system folder made absolute; where the system names none it is the current directory.
        /// </summary>
        private static string SystemFolder(Environment.SpecialFolder folder)
        {
            return Path.GetFullPath(Path.Combine(Environment.GetFolderPath(folder), "."));
        }
    }
}
