/*
 * Removes the installation on a BackgroundWorker. It deletes the notification task, stops
 * Dashboard, then removes the install folders, company data, shortcuts and registry keys,
 * reporting progress along the way. RemoveTree retries deletion and reports whether it succeeded,
 * and BeginUninstall combines the results for both folders. When requireCompleteRemoval is set and
 * something remains, it restores a setup copy in the install path, points the uninstall string at
 * it, and throws a "custom:" error so the user can retry. Cancellation is never checked.
 */
using Dashboard.Services.Shared;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Installer.Core
{
    public class Uninstall
    {
        RegistryHelper registry;
        public Uninstall()
        {
            registry = new RegistryHelper();
        }

        public void BeginUninstall(BackgroundWorker bgworker, DoWorkEventArgs e, bool requireCompleteRemoval = false)
        {
            Console.WriteLine("Begin Uninstall");

            if (bgworker == null || !bgworker.WorkerReportsProgress)
            {
                Console.WriteLine("No appropriate worker");
                throw new Exception("No approrpiate worker");
            }

            bgworker.ReportProgress(10);

            // Remove the notification manager task and its notifications first.
            DashboardNotificationManagerInstaller notificationManager = new DashboardNotificationManagerInstaller();
            // These run before the installed check, so the task and notifications are removed even
            // when the registry reports nothing installed.
            notificationManager.DeleteDashboardNotificationManagerTask();
            notificationManager.RemoveNotifications();

            // Returning here leaves any folders, shortcuts and keys in place.
            if (registry.IsInstalled() <= 0)
            {
                Console.WriteLine("Nothing to uninstall. Dashboard is not installed.");
                return;
            }

            bgworker.ReportProgress(20);
            // Dashboard is stopped before its folder is deleted, so its open files don't block the
            // deletion.
            Globals.KillProcess(Globals.DashboardExe);
            bgworker.ReportProgress(30);
            bool removalComplete = RemoveTree(Globals.WDDashboardFolder);

            try
            {
                DirectoryInfo wdFolder = new DirectoryInfo(Globals.WDFolder);
                // The company folder is deleted only when it is empty, so other products' files in
                // it are kept.
                if (wdFolder.Exists && wdFolder.GetFiles().Length == 0 && wdFolder.GetDirectories().Length == 0)
                {
                    wdFolder.Delete();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception deleting ObsaVio folder: " + ex.Message);
            }

            bgworker.ReportProgress(50);
            string installPath = registry.GetInstallPath();
            // RemoveTree is called before the && so the registry path is always attempted even
            // after an earlier failure. If it names the folder already deleted, it counts as
            // removed.
            removalComplete = RemoveTree(installPath) && removalComplete;
            if (requireCompleteRemoval && !removalComplete)
            {
                string message = "Uninstall is incomplete because some installation files could not be removed. Close Dashboard and other applications, restart Windows, then retry uninstall from Apps & Features.";
                try
                {
                    string retrySetupPath = Path.Combine(installPath, Globals.SetupName);
                    Directory.CreateDirectory(installPath);
                    if (!File.Exists(retrySetupPath))
                    {
                        // A setup copy that survived deletion is kept. It isn't overwritten.
                        File.Copy(Globals.SetupPath, retrySetupPath, false);
                    }

                    // Join quotes both parts, for example "...\Setup.exe" "-uninstall", so paths
                    // with spaces stay intact.
                    registry.SetUninstallString(Common.CommandLineArguments.Join(new[] { retrySetupPath, "-uninstall" }));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    throw new IOException("custom:Uninstall is incomplete and its retry launcher could not be restored. Restart Windows, then run the Dashboard installer again to retry uninstall.", ex);
                }

                // Thrown after the retry launcher has been restored. Company data, shortcuts and
                // registry keys are left for the retry.
                throw new IOException("custom:" + message);
            }

            // Passing true also removes the logs and company data folders, but only if they are
            // empty by then.
            Globals.CleanupCompanyFolder(true);

            bgworker.ReportProgress(70);
            DeleteShortcut();
            Thread.Sleep(1000);

            bgworker.ReportProgress(85);
            // Registry keys are deleted last, because the install path was read from them earlier.
            registry.DeleteKeys();
            Thread.Sleep(500);
            bgworker.ReportProgress(100);
            Thread.Sleep(500);
        }

        /// <summary>
        /// Deletes a folder tree and returns false only if all attempts fail. A path that doesn't
        /// exist counts as removed.
        /// </summary>
        public bool RemoveTree(string treeName)
        {
            const int maximumAttempts = 3;
            if (Directory.Exists(treeName))
            {
                // A fixed 2 s wait precedes the first attempt, following KillProcess in
                // BeginUninstall.
                Thread.Sleep(2000);
                for (int attempt = 0; attempt < maximumAttempts; attempt++)
                {
                    try
                    {
                        if (Directory.Exists(treeName))
                        {
                            Directory.Delete(treeName, true);
                        }
                        return true;
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        // Up to three attempts, 500 ms apart. Exceptions other than IO or access
                        // errors propagate immediately.
                        if (attempt == maximumAttempts - 1)
                        {
                            Console.WriteLine("Exception deleting folder " + treeName + ": " + ex.Message);
                            return false;
                        }

                        Thread.Sleep(500);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Deletes the desktop and Start menu links made at install. Any deletion error propagates
        /// to the caller.
        /// </summary>
        public void DeleteShortcut()
        {
            // Remove Desktop shortcut
            var desktopPath = Globals.GetDesktopPath() + Globals.GetDesktopIconName();
            if (File.Exists(desktopPath))
            {
                File.Delete(desktopPath);
            }

            // Remove Start Menu shortcut
            var startMenuPath = Globals.GetStartMenuPath() + Globals.GetDesktopIconName();
            if (File.Exists(startMenuPath))
            {
                File.Delete(startMenuPath);
            }
        }
    }
}
