/*
 * Deletes a registry key tree given as one full name. It splits off the hive prefix, maps it to a
 * RegistryHive, deletes the rest of the path in the 64-bit view and then logs it.
 */
using Microsoft.Win32;
using Services.Interfaces;
using System;

namespace Services.Utils
{
    public class RegistryRepairUtils
    {
        private readonly ILog logger;

        public RegistryRepairUtils(ILog logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Deletes the key tree of a full key name such as "HKEY_LOCAL_MACHINE\SOFTWARE\Foo".
        /// Exceptions reach the caller.
        /// </summary>
        public void DeleteRegistryKey(string fullPath)
        {
            var separator = fullPath.IndexOf('\\');
            var hiveName = separator < 0 ? fullPath : fullPath.Substring(0, separator);
            RegistryHive hive;
            // The match ignores case, so "hkey_local_machine\\SOFTWARE\\Foo" is accepted.
            switch (hiveName.ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE":
                    hive = RegistryHive.LocalMachine;
                    break;
                case "HKEY_CURRENT_USER":
                    hive = RegistryHive.CurrentUser;
                    break;
                case "HKEY_USERS":
                    hive = RegistryHive.Users;
                    break;
                default:
                    // Only these three hives are accepted; e.g. HKEY_NOWHERE throws before any key
                    // is opened.
                    throw new ArgumentException("Unknown registry hive: " + hiveName, nameof(fullPath));
            }
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            {
                // DeleteSubKeyTree throws when the key does not exist, and the log line is then
                // not written.
                baseKey.DeleteSubKeyTree(fullPath.Substring(separator + 1));
            }
            this.logger.Debug("[Registry Repair] > Deleted > " + fullPath);
        }
    }
}
