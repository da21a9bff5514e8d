using Common;
using Dashboard.Services.Shared;
using System.IO;

namespace Installer.Core
{
    /// <summary>
    /// Registers the installed notification service as a scheduled task that runs at logon.
    /// </summary>
    public class DashboardNotificationManagerInstaller
    {
        private const string TaskName = "DashboardNotificationManager";
        private static readonly string ServicePath = Globals.DashboardFolder + "DashboardNotificationManager.exe";

        public void Install()
        {
            RunSchtasks("/create", "/f", "/tn", TaskName, "/sc", "onlogon", "/rl", "highest", "/tr", CommandLineArguments.Join(new[] { ServicePath }));
        }

        public void StartDashboardNotificationManagerTask()
        {
            RunSchtasks("/run", "/tn", TaskName);
        }

        /// <summary>
        /// A missing task only makes schtasks exit with an error code, which is logged.
        /// </summary>
        public void DeleteDashboardNotificationManagerTask()
        {
            RunSchtasks("/end", "/tn", TaskName);
            RunSchtasks("/delete", "/f", "/tn", TaskName);
        }

        public void RemoveNotifications()
        {
            if (File.Exists(ServicePath))
            {
                Globals.CallSystem(CommandLineArguments.Join(new[] { ServicePath, "-uninstall" }));
            }
        }

        private static void RunSchtasks(params string[] arguments)
        {
            Globals.CallSystem("schtasks " + CommandLineArguments.Join(arguments));
        }
    }
}
