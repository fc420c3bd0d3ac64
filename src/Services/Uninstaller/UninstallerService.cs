/*
 * Reads what is installed from the registry and finds folders an app left behind. GetInstalledApps
 * walks the Uninstall key under three hive and view pairs and builds an InstalledAppModel for each
 * entry. GetInstalledServices lists Win32 services from the services key. ScanUninstalledApp takes
 * one app and searches the standard program and data folders for a folder named after it, counting
 * and sizing its files. The methods share no state; each opens and disposes its own registry keys.
 */
using Microsoft.Win32;
using Services.Definitions;
using Services.Model.Uninstaller;
using Services.Models.AdvancedTools.HardwareMonitor;
using Services.Reporsitories.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Services.Uninstaller
{
    public class UninstallerService
    {
        /// <summary>
        /// Relative to the hive; each app is one subkey below it.
        /// </summary>
        private const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// None of the members the service calls records clean history, so the repository is not
        /// kept.
        /// </summary>
        public UninstallerService(ICleanHistroyRepository cleanHistroyRepository)
        {
        }

        /// <summary>
        /// One entry per Uninstall subkey with a DisplayName, from both views of LocalMachine and
        /// from CurrentUser. A key that both views show as the same key is listed once.
        /// </summary>
        public List<InstalledAppModel> GetInstalledApps()
        {
            var apps = new List<InstalledAppModel>();
            // The 64-bit pass runs first, so when both views list a key with the same path and
            // name, the kept entry carries Registry64.
            AddInstalledApps(apps, RegistryHive.LocalMachine, RegistryView.Registry64);
            AddInstalledApps(apps, RegistryHive.LocalMachine, RegistryView.Registry32);
            // CurrentUser is read in the 64-bit view only.
            AddInstalledApps(apps, RegistryHive.CurrentUser, RegistryView.Registry64);
            return apps;
        }

        private static void AddInstalledApps(List<InstalledAppModel> apps, RegistryHive hive, RegistryView view)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
            using (var uninstallKey = baseKey.OpenSubKey(UninstallKeyPath))
            {
                // A hive without the Uninstall key adds nothing.
                if (uninstallKey == null)
                {
                    return;
                }
                foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                {
                    using (var appKey = uninstallKey.OpenSubKey(subKeyName))
                    {
                        // A subkey that opens as null yields a null name and is skipped, so appKey
                        // is non-null wherever it is used below.
                        var name = appKey?.GetValue("DisplayName") as string;
                        var keyPath = UninstallKeyPath + "\\" + subKeyName;
                        // The duplicate check ignores the view: after Registry64 added
                        // Uninstall\Foo named Foo, the Registry32 pass skips the same path and
                        // name. Each check scans the whole list.
                        if (string.IsNullOrEmpty(name) || apps.Any(a => a.RegistryHive == hive && a.RegistryKey == keyPath && a.Name == name))
                        {
                            continue;
                        }
                        // GetValue gives null for a missing value, and ?. keeps Version or Size
                        // null. A DWORD becomes its decimal text.
                        apps.Add(new InstalledAppModel
                        {
                            Name = name,
                            Version = appKey.GetValue("DisplayVersion")?.ToString(),
                            Size = appKey.GetValue("EstimatedSize")?.ToString(),
                            RegistryHive = hive,
                            RegistryView = view,
                            RegistryKey = keyPath
                        });
                    }
                }
            }
        }

        /// <summary>
        /// One entry per Win32 service (Type bit 0x10 or 0x20) with a DisplayName under
        /// SYSTEM\CurrentControlSet\Services; ServiceController.GetServices is not on Mono.
        /// </summary>
        public List<WindowsService> GetInstalledServices()
        {
            var services = new List<WindowsService>();
            // Always the 64-bit view of LocalMachine.
            using (var registry = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var servicesKey = registry.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
            {
                if (servicesKey == null)
                {
                    return services;
                }
                foreach (var subKeyName in servicesKey.GetSubKeyNames())
                {
                    using (var serviceKey = servicesKey.OpenSubKey(subKeyName))
                    {
                        var displayName = serviceKey?.GetValue("DisplayName") as string;
                        // Type must parse as an integer with bit 0x10 or 0x20 set. For example, 16
                        // gives 16 & 0x30 = 16 and is kept, 1 gives 0 and is skipped. A missing
                        // Type fails TryParse.
                        if (!string.IsNullOrEmpty(displayName) && int.TryParse(serviceKey.GetValue("Type")?.ToString(), out var type) && (type & 0x30) != 0)
                        {
                            services.Add(new WindowsService { Name = displayName });
                        }
                    }
                }
            }
            return services;
        }

        /// <summary>
        /// The direct subfolders of the program and application data folders whose name equals
        /// the app name, case-insensitively, each with its file count and total size.
        /// </summary>
        public List<LeftoverItem> ScanUninstalledApp(InstalledAppModel app)
        {
            var leftovers = new List<LeftoverItem>();
            // Drops paths that GetFolderPath returns empty or that do not exist on disk. Distinct
            // removes repeats when two special folders resolve to the same path.
            var roots = new[]
            {
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonApplicationData,
                Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolder.LocalApplicationData
            }.Select(Environment.GetFolderPath).Where(r => r != "" && Directory.Exists(r)).Distinct();
            foreach (var root in roots)
            {
                // Only direct children match, by whole name ignoring case: for app
                // FennoLinTestApp, FennoLinTestAppSuite is not a leftover. app.Name must not be
                // null.
                foreach (var folder in Directory.GetDirectories(root).Where(f => Path.GetFileName(f).ToLower() == app.Name.ToLower()))
                {
                    // Counts files at every depth, matching what a delete with pattern * and
                    // IncludeSubFolders reaches. nFileSize is their byte sum, e.g. files of 1 and
                    // 2 bytes give 3.
                    var files = new DirectoryInfo(folder).GetFiles("*", SearchOption.AllDirectories);
                    leftovers.Add(new LeftoverItem
                    {
                        ErrorType = ErrorType.AppLeftovers,
                        FileName = "*",
                        FolderName = folder,
                        ErrDescription = "Leftover folder of " + app.Name,
                        nFilesNumber = files.Length,
                        nFileSize = files.Sum(f => f.Length),
                        IncludeSubFolders = true
                    });
                }
            }
            return leftovers;
        }
    }
}
