/*
 * Decides between install and uninstall from the arguments and refuses to install over a newer
 * installed version. It then runs the work on a BackgroundWorker while the main thread blocks on
 * an event. The worker's completion handler stores the result and signals that event. Main then
 * maps an error, a cancellation or a success to a screen name, an explanation and an exit code of
 * 1 or 0. Ctrl+C becomes a cancellation request instead of ending the process.
 */
using Common;
using Dashboard.Services.Shared;
using Installer.Core;
using Installer.ViewModels;
using System;
using System.ComponentModel;
using System.Threading;

namespace Installer
{
    // Installs the Dashboard, or uninstalls it with -uninstall, printing the progress and the
    // screen the setup ends on
    class Program
    {
        private const string CustomMessagePrefix = "custom:";

        static int Main(string[] args)
        {
            // -uninstall counts in any position; no other argument is looked at here.
            bool uninstall = Array.IndexOf(args, "-uninstall") >= 0;

            if (!uninstall)
            {
                VersionClass installedVersion = new VersionClass(new RegistryHelper().GetVersion());
                // Only a strictly newer installed version stops the install; an equal or older
                // one, or none recorded, goes on, so reinstalling and upgrading both pass.
                if (!installedVersion.IsEmpty() && installedVersion.Compare(new VersionClass(Globals.InstallerDbVersion)) > 0)
                {
                    Console.WriteLine(ScreenType.NewerVersionInstalledScreen + ": " + Globals.DashboardDisplayName + " " + installedVersion.Version() + " is installed");
                    return 1;
                }
            }

            BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            worker.DoWork += (sender, e) =>
            {
                if (uninstall)
                {
                    new Uninstall().BeginUninstall(worker, e, true);
                }
                else
                {
                    new Install(TranslationHandler.GetLanguage()).BeginInstall(worker, e);
                }
            };
            worker.ProgressChanged += (sender, e) => Console.WriteLine("Progress: " + e.ProgressPercentage + "%");
            RunWorkerCompletedEventArgs result = null;
            // A console app has no synchronization context, so the worker's events are raised on
            // pool threads; this event keeps Main from reading the result before the work ends.
            ManualResetEvent completed = new ManualResetEvent(false);
            worker.RunWorkerCompleted += (sender, e) =>
            {
                result = e;
                completed.Set();
            };
            Console.CancelKeyPress += (sender, e) =>
            {
                // The worker stops after its current step
                e.Cancel = true;
                worker.CancelAsync();
            };

            worker.RunWorkerAsync();
            completed.WaitOne();

            // Error is checked first, so a failure is reported as an error even if a cancellation
            // was also requested.
            if (result.Error != null)
            {
                Console.WriteLine(result.Error);
                Console.WriteLine((uninstall ? ScreenType.UninstallErrorScreen : ScreenType.InstallErrorScreen) + ": " + ErrorMessage(result.Error, uninstall));
                return 1;
            }
            if (result.Cancelled)
            {
                Console.WriteLine(ScreenType.InstallCancelScreen);
                return 1;
            }
            Console.WriteLine(uninstall ? SplashScreenType.UninstallSuccessScreen : SplashScreenType.InstallSuccessScreen);
            return 0;
        }

        /// <summary>
        /// A "custom:" message is shown as is; any other install error as the unknown-error message.
        /// </summary>
        private static string ErrorMessage(Exception error, bool uninstall)
        {
            // For example, "custom:Disk is full" is shown as "Disk is full".
            if (error.Message.StartsWith(CustomMessagePrefix))
            {
                return error.Message.Substring(CustomMessagePrefix.Length);
            }
            return uninstall ? error.Message : TranslationHandler.GetStringAndFormat("Install_Error_Message",
                "0x" + ErrorCodes.ERROR_UNKNOWN.ToString("x2"), Globals.DashboardDisplayName, Globals.InstallerDbVersion);
        }
    }
}
