/*
 * Runs the installation as a fixed sequence of steps on a BackgroundWorker. BeginInstall prepares
 * the install folder, writes the embedded archive and checksum to disk, checks the archive's
 * SHA-256, extracts it, creates shortcuts, writes registry values, runs the bundled setup
 * programs, then copies the running setup into the folder and starts the notification task. After
 * the folder step, each step runs only while no cancellation is pending, and progress is reported
 * before it. Errors meant for the user are thrown with messages prefixed "custom:". The registry
 * install state is set to begin-install early and to finish-install only once every step has run.
 */
using Common;
using Dashboard.Services.Shared;
using Installer.ViewModels;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace Installer.Core
{
    public class Install
    {
        /// <summary>
        /// Records install state and the values the uninstaller and the system later read.
        /// </summary>
        RegistryHelper registry;
        string language;
        public Install(string language)
        {
            registry = new RegistryHelper();
            this.language = language;
        }

        /// <summary>
        /// Extracts every archive entry into destinationDirectory. Each file is written to a
        /// staging file first, then moved or swapped into place, so an existing file is only
        /// replaced by a fully extracted one.
        /// </summary>
        internal static void ExtractDashboardArchive(string archivePath, string destinationDirectory)
        {
            // Trailing separators are trimmed so destinationRoot ends in exactly one. The prefix
            // test below then can't accept a sibling folder such as "SSD Dashboard2".
            string fullDestinationDirectory = Path.GetFullPath(destinationDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string destinationRoot = fullDestinationDirectory + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(destinationRoot);

            using (ZipArchive archive = ZipFile.OpenRead(archivePath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // An entry such as ../x.dll resolves to a path above the root, fails the test,
                    // and stops extraction before that entry is written. Entries processed earlier
                    // remain on disk.
                    string destinationPath = Path.GetFullPath(Path.Combine(destinationRoot, entry.FullName));
                    if (!destinationPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("Archive entry is outside the installation folder: " + entry.FullName);
                    }

                    string destinationParent = Path.GetDirectoryName(destinationPath);
                    // Walks from the entry's parent folder up to the root folder itself, where the
                    // root is compared without its separator. Any existing folder on that path
                    // that is a reparse point (a junction or symbolic link) is rejected, so a
                    // write can't land elsewhere through a link.
                    for (string directory = destinationParent; directory != null && directory.StartsWith(destinationRoot.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase); directory = Path.GetDirectoryName(directory))
                    {
                        if (Directory.Exists(directory) && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                        {
                            throw new InvalidDataException("Installation path contains a directory link: " + directory);
                        }
                    }

                    // A zip entry with an empty Name is a directory entry, whose FullName ends in
                    // a slash, so only its folder is created.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(destinationPath);
                        continue;
                    }

                    Directory.CreateDirectory(destinationParent);
                    // The staging file sits in the target's own folder under a unique GUID name,
                    // so the later move or replace stays on one volume.
                    string temporaryPath = Path.Combine(destinationParent, ".DashboardExtract-" + Guid.NewGuid().ToString("N") + ".tmp");
                    try
                    {
                        entry.ExtractToFile(temporaryPath);
                        for (int attempt = 0; ; attempt++)
                        {
                            try
                            {
                                // File.Replace swaps in the new content when the target exists.
                                // File.Move is used otherwise, because Replace requires an
                                // existing destination.
                                if (File.Exists(destinationPath))
                                {
                                    File.Replace(temporaryPath, destinationPath, null);
                                }
                                else
                                {
                                    File.Move(temporaryPath, destinationPath);
                                }
                                break;
                            }
                            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                            {
                                // Three tries in total (attempts 0, 1 and 2), with a 500 ms pause
                                // after each of the first two, before a user-facing error is
                                // raised.
                                if (attempt >= 2)
                                {
                                    throw new IOException("custom:Unable to replace an installation file. Close Dashboard and other applications, restart Windows, then retry installation. File: " + destinationPath, ex);
                                }

                                System.Threading.Thread.Sleep(500);
                            }
                        }
                    }
                    finally
                    {
                        // After a successful move the staging file is gone. It is only still
                        // present when extraction or the move failed.
                        try
                        {
                            if (File.Exists(temporaryPath))
                            {
                                File.Delete(temporaryPath);
                            }
                        }
                        catch (Exception cleanupException) when (cleanupException is IOException || cleanupException is UnauthorizedAccessException)
                        {
                            // A cleanup failure is only logged, so it doesn't replace the
                            // exception already propagating.
                            Console.WriteLine("Failed to remove extracted staging file {0}: {1}", temporaryPath, cleanupException.Message);
                        }
                    }
                }
            }
        }

        public void BeginInstall(BackgroundWorker bgworker, DoWorkEventArgs e)
        {
            Console.WriteLine("Begin Install");

            // BackgroundWorker.ReportProgress throws unless WorkerReportsProgress is set, so this
            // is checked before any work is done.
            if (bgworker == null || !bgworker.WorkerReportsProgress)
            {
                Console.WriteLine("No appropriate worker");
                throw new Exception("No approrpiate worker");
            }

            bgworker.ReportProgress(5);

            try
            {
                // Passing false deletes only the service's log folder and keeps the company data
                // folders.
                Globals.CleanupCompanyFolder(false);
                if (!Directory.Exists(Globals.DashboardFolder))
                {
                    Console.WriteLine("create directory");
                    Directory.CreateDirectory(Globals.DashboardFolder);
                }
            }
            catch (Exception ex)
            {
                // Any failure in cleanup or folder creation becomes the translated
                // ERROR_CANNOT_CREATE_FOLDER message, carrying code 0x1d and the folder path.
                Console.WriteLine("Exception creating folder " + Globals.DashboardFolder + ": " + ex.Message);
                string statusMessage = TranslationHandler.GetStringAndFormat("ERROR_CANNOT_CREATE_FOLDER",
                    "0x" + ErrorCodes.ERROR_CANNOT_CREATE_FOLDER.ToString("x2"), Globals.DashboardFolder);
                throw new Exception("custom:" + statusMessage);
            }

            if (!bgworker.CancellationPending)
            {
                bgworker.ReportProgress(10);
                // Later steps use relative names such as Globals.DashboardZip and the checksum
                // file, so they depend on this working directory being set first.
                Directory.SetCurrentDirectory(Globals.DashboardFolder);
                registry.SetIsInstalled(INSTALL_STATE.INSTALL_BEGIN_INSTALL);
            }


            // set registry
            if (!bgworker.CancellationPending)
            {
                bgworker.ReportProgress(15);
                registry.SetInstallPath(Globals.DashboardFolder);

                // Writes the archive embedded in this executable into the install folder.
                DownloadDashboardAndChecksum();

            }

            if (!bgworker.CancellationPending)
            {
                bgworker.ReportProgress(30);
                // Runs before extraction, so an archive whose hash doesn't match is never
                // unpacked.
                VerifyChecksum();
            }

            // unzip files
            if (!bgworker.CancellationPending)
            {
                bgworker.ReportProgress(35);
                Console.WriteLine("Extracting Dashboard to " + Globals.DashboardFolder);
                if (File.Exists(Globals.DashboardZip))
                {
                    ExtractDashboardArchive(Globals.DashboardZip, Globals.DashboardFolder);
                    // The archive is removed after a successful extraction. If extraction throws,
                    // it is left in the folder.
                    File.Delete(Globals.DashboardZip);
                }
                else
                {
                    Console.WriteLine("Dashboard.zip does not exist");
                    // A missing archive is reported with ERROR_CANNOT_FIND_FILE, which appears as
                    // 0x1e.
                    string statusMessage = TranslationHandler.GetStringAndFormat("Install_Error_Message",
                        "0x" + ErrorCodes.ERROR_CANNOT_FIND_FILE.ToString("x2"),
                        Globals.DashboardDisplayName, Globals.InstallerDbVersion);
                    throw new Exception("custom:" + statusMessage);
                }

            }

            // create shortcut
            if (!bgworker.CancellationPending)
            {
                bgworker.ReportProgress(40);
                CreateDesktopShortcut();
            }

            // set remaining registries
            if (!bgworker.CancellationPending)
            {
                bgworker.ReportProgress(45);
                SetRegistry();
            }

            // VC_RedistExe
            if (!bgworker.CancellationPending)
            {
                bgworker.ReportProgress(50);
                Console.WriteLine("Run vc_redist exe...");
                // Unlike the next step, this call isn't wrapped, so a redistributable that can't
                // be started aborts the install. A nonzero exit code is only logged.
                Globals.CallSystem("\"" + Globals.DashboardFolder + "VC_redist.x86.exe\" /quiet /norestart");
            }

            // Loki HAL setup
            if (!bgworker.CancellationPending)
            {
                bgworker.ReportProgress(60);
                // A failure to start this setup is logged and the install continues.
                try
                {
                    Console.WriteLine("Installing Loki HAL...");
                    Globals.CallSystem("\"" + Globals.DashboardFolder + "loki_hal_setup.exe\" /install /quiet /norestart");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to install Loki HAL: " + ex.Message);
                }
            }

            // Azeroth HAL setup
            if (!bgworker.CancellationPending)
            {
                bgworker.ReportProgress(80);
                // The bundled HAL is uninstalled only when the registry reports no device detected
                // and the listed COM class key exists.
                if (!registry.GetAzerothDeviceDetected())
                {
                    try
                    {
                        string azerothInterfaceRegProgId = "CLSID\\{109DC3E4-B9FF-4AF3-9008-AB13705D4E5F}\\Instance\\{E9BBD754-6CF4-492E-BA89-782177A2771B}\\Instance\\{D37DAC4A-CEDC-453D-8659-6AD9451C9AA8}";
                        if (Registry.ClassesRoot.OpenSubKey(azerothInterfaceRegProgId) != null)
                        {
                            Console.WriteLine("Uninstalling Azeroth HAL...");
                            Globals.CallSystem("\"" + Globals.DashboardFolder + "azeroth_hal_setup.exe\" /uninstall /quiet /norestart");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Failed to uninstall Azeroth HAL: " + ex.Message);
                    }
                }
            }

            // Copy setup for uninstall and set up the notification manager
            if (!bgworker.CancellationPending)
            {
                bgworker.ReportProgress(90);
                // Copies the running setup into the install folder. The uninstall string written
                // in SetRegistry points at this copy.
                string setupPath = Path.Combine(Globals.DashboardFolder + Globals.SetupName);
                File.Copy(Globals.SetupPath, setupPath, true);

                DashboardNotificationManagerInstaller dashboardNotificationManagerInstaller = new DashboardNotificationManagerInstaller();
                dashboardNotificationManagerInstaller.Install();
                dashboardNotificationManagerInstaller.StartDashboardNotificationManagerTask();
            }

            if (!bgworker.CancellationPending)
            {
                // Finish-install is recorded only if nothing cancelled the run up to this point.
                System.Threading.Thread.Sleep(100);
                bgworker.ReportProgress(100);
                registry.SetIsInstalled(INSTALL_STATE.INSTALL_FINISH_INSTALL);
                Console.WriteLine("Install complete");
                System.Threading.Thread.Sleep(100);
            }

            // Setting e.Cancel makes the worker report a cancelled result. Steps already done are
            // not undone here.
            if (bgworker.CancellationPending)
            {
                Console.WriteLine("Start Cancellation");
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Copies the archive resource embedded in this assembly to the install folder.
        /// </summary>
        private void DownloadDashboardAndChecksum()
        {
            try
            {
                using (Stream output = File.Create(Globals.DashboardFolder + Globals.DashboardZip))
                using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("Installer.Resources." + Globals.DashboardZip))
                {
                    Console.WriteLine("copying Dashboard.zip res to local folder");
                    input.CopyTo(output);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Hashes the written archive with SHA-256 and compares it with the text of the embedded
        /// checksum resource.
        /// </summary>
        private void VerifyChecksum()
        {
            try
            {
                Console.WriteLine("Verifying checksum");
                string checksum = String.Empty;
                // open dashboard zip file and compute its hash
                using (SHA256 sha256 = SHA256.Create())
                {
                    using (FileStream fileStream = new FileStream(Globals.DashboardFolder + Globals.DashboardZip, FileMode.Open))
                    {
                        byte[] hash = sha256.ComputeHash(fileStream);
                        for (int i = 0; i < hash.Length; i++)
                        {
                            // Each byte becomes two uppercase hex digits, for example 0x0a gives
                            // "0A". The comparison below is exact and case-sensitive, so the
                            // checksum file must hold uppercase hex.
                            checksum += String.Format("{0:X2}", hash[i]);
                        }
                    }
                }

                string readChecksum = String.Empty;
                string filename = Globals.DashboardChecksum;
                // save dashboard checksum file
                using (Stream output = File.Create(filename))
                using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("Installer.Resources." + filename))
                {
                    Console.WriteLine("Reading DashboardChecksum resource");
                    input.CopyTo(output);
                }

                // read checksum from checksum file
                readChecksum = File.ReadAllText(filename).Trim();


                Console.WriteLine("Dashboard file hash {0} \nChecksum file hash: {1}", checksum, readChecksum);
                if (readChecksum != checksum)
                {
                    Console.WriteLine("Dashboard checksum verification failed");
                    string statusMessage = TranslationHandler.GetStringAndFormat("Install_Error_Message",
                        "0x" + ErrorCodes.ERROR_CHECKSUM_VERIFICATION_FAILED.ToString("x2"),
                        Globals.DashboardDisplayName, Globals.InstallerDbVersion);
                    // A mismatch is reported with ERROR_CHECKSUM_VERIFICATION_FAILED, which
                    // appears as 0x20.
                    throw new Exception("custom:" + statusMessage);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Saves one shell link to Dashboard.exe twice: once on the all-users desktop and once in
        /// the all-users Start menu programs folder. It needs the archive to have been extracted
        /// first.
        /// </summary>
        private void CreateDesktopShortcut()
        {
            string path = Globals.GetDesktopPath() + Globals.GetDesktopIconName();
            IShellLink shellLink = (IShellLink)new ShellLink();

            string dashpath = Path.Combine(Globals.DashboardFolder + Globals.DashboardExe);

            if (!File.Exists(dashpath))
            {
                Console.WriteLine("Cannot find Dashboard.exe");
                string statusMessage = TranslationHandler.GetStringAndFormat("Install_Error_Message",
                    "0x" + ErrorCodes.ERROR_CANNOT_FIND_FILE.ToString("x2"),
                    Globals.DashboardDisplayName, Globals.InstallerDbVersion);
                throw new Exception("custom:" + statusMessage);
            }

            shellLink.SetPath(dashpath);
            shellLink.SetWorkingDirectory(Globals.DashboardFolder);
            shellLink.SetIconLocation(dashpath, 0);

            System.Runtime.InteropServices.ComTypes.IPersistFile save = (System.Runtime.InteropServices.ComTypes.IPersistFile)shellLink;
            save.Save(path, true);

            var path2 = Globals.GetStartMenuPath() + Globals.GetDesktopIconName();
            save.Save(path2, true);
        }


        /// <summary>
        /// Writes the display, version, icon, source and uninstall values. The uninstall command
        /// runs the setup copy with the -uninstall switch.
        /// </summary>
        private void SetRegistry()
        {
            Console.WriteLine("Setting registry values..");
            registry.SetDisplayVersion(Globals.InstallerDbVersion);
            registry.SetVersion(Globals.InstallerDbVersion);
            registry.SetDisplayName();
            registry.SetDisplayIcon(Globals.DashboardFolder + Globals.DashboardExe);
            registry.SetInstallSource(Globals.DashboardFolder + Globals.SetupName);
            registry.SetPublisher("Selletor Corporation");
            registry.SetUninstallString(Globals.DashboardFolder + Globals.SetupName + " -uninstall ");
            registry.SetCachePolicy("0");
        }
    }
}
