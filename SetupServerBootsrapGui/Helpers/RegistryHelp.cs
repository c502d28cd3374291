/*
 * Searches the machine's Uninstall registry entries for an installed program by substring. Both
 * methods look in the 32-bit registry view first and then the 64-bit view, opening each product
 * subkey read-only and stopping at the first match, so a 32-bit entry wins when both views contain
 * one. TryCheckInstalled matches on DisplayName and returns another value of that entry;
 * TryGetInstallPath matches on InstallLocation itself.
 */
using Microsoft.Win32;
using System;
using System.Linq;

namespace SetupServerBootsrapGui.Helpers
{
    /// <summary>
    /// Класс для поиска информациии в реестре
    /// </summary>
    public class RegistryHelp
    {
        /// <summary>
        /// Проверка установлена ли программа.
        /// </summary>
        /// <param name="c_name">Имя программы.</param>
        /// <param name="propertyName">Имя свойства.</param>
        /// <param name="propertyValue">Значение свойства</param>
        /// <returns>Найдено или нет.</returns>
        public static bool TryCheckInstalled(string c_name, string propertyName, out string propertyValue)
        {
            string displayName;
            RegistryKey key;
            // Key under HKEY_LOCAL_MACHINE that lists each registered uninstallable product as its
            // own subkey.
            string uninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

            #region x86
            key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            // OpenSubKey returns null when the Uninstall key is missing from this view, and the
            // view is then skipped.
            key = key.OpenSubKey(uninstallPath);

            if (key != null)
            {
                // Each subkey name is mapped to the opened subkey with read-only rights, so
                // keyName is a RegistryKey, not a string.
                foreach (var keyName in key.GetSubKeyNames()
                        .Select(keyName => key.OpenSubKey(keyName, RegistryKeyPermissionCheck.ReadSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey)))
                {
                    displayName = keyName.GetValue("DisplayName") as string;

                    // Contains is case-sensitive and ordinal, so "Server" does not match "server".
                    if (displayName != null && displayName.Contains(c_name))
                    {
                        // The match still returns true when the named value is missing or not a
                        // string, with propertyValue null.
                        propertyValue = keyName.GetValue(propertyName) as string;
                        return true;
                    }
                }

                key.Close();
            }
            #endregion

            #region x64
            // Same scan over the 64-bit view, reached only when the 32-bit view gave no match.
            key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            key = key.OpenSubKey(uninstallPath);

            if (key != null)
            {
                foreach (var keyName in key.GetSubKeyNames()
                        .Select(keyName => key.OpenSubKey(keyName, RegistryKeyPermissionCheck.ReadSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey)))
                {
                    displayName = keyName.GetValue("DisplayName") as string;

                    if (displayName != null && displayName.Contains(c_name))
                    {
                        propertyValue = keyName.GetValue(propertyName) as string;
                        return true;
                    }
                }

                key.Close();
            }
            #endregion

            // Reached when neither view holds a match.
            propertyValue = null;
            return false;
        }

        /// <summary>
        /// Same two-view scan as TryCheckInstalled, but c_name is looked for inside each entry's
        /// InstallLocation, so it is a folder fragment rather than a program name.
        /// </summary>
        public static bool TryGetInstallPath(string c_name, out string path)
        {
            string displayName;
            RegistryKey key;
            string uninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

            #region x86
            key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            key = key.OpenSubKey(uninstallPath);

            if (key != null)
            {
                foreach (var keyName in key.GetSubKeyNames()
                        .Select(keyName => key.OpenSubKey(keyName, RegistryKeyPermissionCheck.ReadSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey)))
                {
                    displayName = keyName.GetValue("InstallLocation") as string;

                    // Entries without an InstallLocation string are skipped.
                    if (displayName != null && displayName.Contains(c_name))
                    {
                        // Returns the folder stored in InstallLocation.
                        path = displayName;
                        return true;
                    }
                }

                key.Close();
            }
            #endregion
            #region x64
            // Checked only when no 32-bit entry matched.
            key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            key = key.OpenSubKey(uninstallPath);

            if (key != null)
            {
                foreach (var keyName in key.GetSubKeyNames()
                        .Select(keyName => key.OpenSubKey(keyName, RegistryKeyPermissionCheck.ReadSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey)))
                {
                    displayName = keyName.GetValue("InstallLocation") as string;

                    if (displayName != null && displayName.Contains(c_name))
                    {
                        path = displayName;
                        return true;
                    }
                }

                key.Close();
            }
            #endregion

            path = null;
            return false;
        }
    }
}
