/*
 * Stores the installer's state in two HKEY_LOCAL_MACHINE keys: the uninstall entry, which holds
 * the version and display values, and the product key, which holds the install state, install
 * path, cache policy and a device flag. Each public method maps one value name to one key and goes
 * through GetValue or SetValue. Those two open the key for that single call and dispose it, so no
 * handle is kept between calls. Reads give a default when the key or value is missing, and writes
 * create the key first.
 */
using Dashboard.Services.Shared;
using Microsoft.Win32;
using System;

namespace Installer.Core
{
    /// <summary>
    /// The uninstall entry Apps &amp; Features shows, and the product's own key, which the
    /// Dashboard also writes.
    /// </summary>
    public class RegistryHelper
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + Globals.DashboardDisplayName;
        private const string ProductKey = @"SOFTWARE\Selletor\" + Globals.DashboardDisplayName;

        /// <summary>
        /// The stored INSTALL_STATE; 0 when none is stored.
        /// </summary>
        public int IsInstalled()
        {
            // The cast expects a DWORD, as SetIsInstalled writes it; a value stored as another
            // type throws InvalidCastException.
            return (int)GetValue(ProductKey, "INSTALL_STATE", 0);
        }

        public void SetIsInstalled(INSTALL_STATE state)
        {
            SetValue(ProductKey, "INSTALL_STATE", (int)state);
        }

        public string GetInstallPath()
        {
            return (string)GetValue(ProductKey, "InstallPath", null);
        }

        public void SetInstallPath(string installPath)
        {
            SetValue(ProductKey, "InstallPath", installPath);
        }

        public void SetCachePolicy(string cachePolicy)
        {
            SetValue(ProductKey, "CachePolicy", cachePolicy);
        }

        /// <summary>
        /// Written by the Dashboard; absent means false.
        /// </summary>
        public bool GetAzerothDeviceDetected()
        {
            // Convert.ToInt32 accepts a DWORD or a numeric string, so either form counts, and any
            // non-zero number reads as true.
            return Convert.ToInt32(GetValue(ProductKey, "AzerothDeviceDetected", 0)) != 0;
        }

        public string GetVersion()
        {
            return (string)GetValue(UninstallKey, "Version", null);
        }

        public void SetVersion(string version)
        {
            SetValue(UninstallKey, "Version", version);
        }

        public void SetDisplayVersion(string displayVersion)
        {
            SetValue(UninstallKey, "DisplayVersion", displayVersion);
        }

        public void SetDisplayName()
        {
            SetValue(UninstallKey, "DisplayName", Globals.DashboardDisplayName);
        }

        public void SetDisplayIcon(string displayIcon)
        {
            SetValue(UninstallKey, "DisplayIcon", displayIcon);
        }

        public void SetInstallSource(string installSource)
        {
            SetValue(UninstallKey, "InstallSource", installSource);
        }

        public void SetPublisher(string publisher)
        {
            SetValue(UninstallKey, "Publisher", publisher);
        }

        public void SetUninstallString(string uninstallString)
        {
            SetValue(UninstallKey, "UninstallString", uninstallString);
        }

        public void DeleteKeys()
        {
            // With throwOnMissingSubKey false a missing key is skipped, so deleting after a
            // partial install, or a second time, does not throw.
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(ProductKey, false);
        }

        private static object GetValue(string keyName, string valueName, object defaultValue)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName))
            {
                // OpenSubKey opens the key read-only and gives null for a missing key;
                // RegistryKey.GetValue gives the default for a missing value.
                return key == null ? defaultValue : key.GetValue(valueName, defaultValue);
            }
        }

        private static void SetValue(string keyName, string valueName, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName))
            {
                // An int is stored as a DWORD and a string as REG_SZ; a null value, such as a null
                // install path, throws ArgumentNullException.
                key.SetValue(valueName, value);
            }
        }
    }
}
