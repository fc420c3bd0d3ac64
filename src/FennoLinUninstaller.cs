/*
 * Watches for applications and Windows services that disappear from or appear on the machine,
 * polling every 15 seconds on one background thread started in OnStart. Each pass first runs
 * HandleNewServices against a stored service baseline, then diffs the live application list
 * against installedApps. For the first qualifying removed application it scans files and registry
 * keys, then either deletes them or writes a Base64 "leftovers" file and launches the updater
 * executable in the user's session. Settings come from the logged-in user's registry hive through
 * GetCurrentLoggedUserFennoLinRegistry and GetFennoLinSetting. installedApps, installedServices and
 * removedService are state carried across passes and touched only by the worker thread after
 * start-up.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Prism.Autofac;
using Services;
using Services.Definitions;
using Services.Infrastructure;
using Services.Interfaces;
using Services.Model.Uninstaller;
using Services.Models;
using Models = Services.Models;
using Services.Reporsitories;
using Services.Reporsitories.Interfaces;
using Services.Uninstaller;
using Services.Utils;
using SharpRaven.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace SydeFen
{
    internal class FennoLinUninstaller : ServiceBase
    {
        /// <summary>
        /// Matched as lowercase substrings of the lowercased app name, so entries must stay
        /// lowercase. For example, "Microsoft Visual C++ Redistributable" contains "microsoft" and
        /// is never reported as uninstalled.
        /// </summary>
        private List<string> blackListAppNames = new List<string>
        {
            "chrome",
            "firefox",
            "opera",
            "edge",
            "thunderbird",
            "security update",
            "microsoft"
        };

        /// <summary>
        /// Maps a service that vanished from the live list to the time it vanished.
        /// HandleNewServices uses it to treat a service that comes back within 5 minutes as not
        /// new, and purges older entries.
        /// </summary>
        private Dictionary<Services.Models.AdvancedTools.HardwareMonitor.WindowsService, DateTime> removedService = new Dictionary<Services.Models.AdvancedTools.HardwareMonitor.WindowsService, DateTime>();

        /// <summary>
        /// Runs the polling loop for the service's lifetime and is aborted in OnStop.
        /// </summary>
        private Thread worker = null;

        private UninstallerService uninstallerService = null;

        /// <summary>
        /// Shared by UninstallerService and by the file deleter built on the worker thread.
        /// </summary>
        private ICleanHistroyRepository cleanHistroyRepository = null;

        /// <summary>
        /// Baseline of apps seen so far, filled in OnStart. The loop appends newly found apps and
        /// removes an app once it has been handled.
        /// </summary>
        private List<InstalledAppModel> installedApps = null;

        /// <summary>
        /// Null until the first non-empty service listing, which becomes the baseline without
        /// raising any popup.
        /// </summary>
        private List<Services.Models.AdvancedTools.HardwareMonitor.WindowsService> installedServices = null;

        private System.ComponentModel.IContainer components = null;

        public FennoLinUninstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds the repositories and the initial app snapshot, then starts the worker. A failure
        /// during set-up is reported, but the worker is still started.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            var bootstrapper = new Bootstrapper();
            bootstrapper.Run();

            // Crash reporting is initialised before the try block, so set-up failures below can be
            // reported.
            CrashReporter.Init("https://<sentry-public-key>@sentry.io/<sentry-project-id>");
            try
            {
                this.cleanHistroyRepository = new CleanHistroyRepository(Logger);
                this.uninstallerService = new UninstallerService(this.cleanHistroyRepository);
                // This first snapshot is the baseline, so apps removed later are detected by their
                // absence from it.
                this.installedApps = this.uninstallerService.GetInstalledApps();
            }
            catch (Exception ex)
            {
                ex.Data.Add("Initializing Service", "");
                CrashReporter.ReportIgnoreSettings(ex, ErrorLevel.Error);
            }

            this.worker = new Thread(() =>
            {
                // Created once and reused for every deletion the worker performs.
                FileErrorRepairUtils fileErrorRepairUtils = new FileErrorRepairUtils(new LoggerNLog(), null, this.cleanHistroyRepository);
                var subscriptionUtils = new SubscriptionUtils();
                while (true)
                {
                    // Pause of 15000 ms, so a pass runs about every 15 seconds plus the time the
                    // pass itself takes.
                    Thread.Sleep(15000);
                    try
                    {
                        Logger.Debug("[SERVICE LOOP]");

                        // Service handling runs before the app scan on every pass. A true result
                        // means a service popup was launched.
                        var servicePopupLaunched = this.HandleNewServices();
                        if (servicePopupLaunched)
                        {
                            Logger.Debug("[HandleNewServices] > Service Found. Waiting 3 minutes");
                            // Delays the app scan by 180000 ms, which is 3 minutes, after a
                            // service popup has been launched.
                            Thread.Sleep(180000);
                        }

                        var realInstalledApps = this.uninstallerService.GetInstalledApps();
                        foreach (var app in realInstalledApps)
                        {
                            // Contains relies on InstalledAppModel equality. Apps installed since
                            // the last pass are added here, so a later removal of them can be
                            // noticed.
                            if (!installedApps.Contains(app))
                            {
                                installedApps.Add(app);
                                Logger.Debug("[Uninstall Monitor] > New Application Found > " + app.Name);
                            }
                        }

                        var uninstalledApps = new List<InstalledAppModel>();
                        foreach (var app in installedApps)
                        {
                            // An app counts as uninstalled only while it is absent from the live
                            // list. A blacklisted app is never added to uninstalledApps, so it
                            // stays in installedApps and is skipped again on every pass.
                            if (!realInstalledApps.Contains(app))
                            {
                                var blackListItem = false;
                                foreach (var blackListAppName in this.blackListAppNames)
                                {
                                    if (app.Name.ToLower().Contains(blackListAppName))
                                    {
                                        blackListItem = true;
                                    }
                                }

                                if (!blackListItem)
                                {
                                    uninstalledApps.Add(app);
                                    Logger.Debug("[Uninstall Monitor] > Application Found Uninstalled > " + app.Name);
                                }
                            }
                        }

                        // Only the first uninstalled app is acted on below. The others stay in
                        // installedApps and are picked up again on later passes.
                        if (uninstalledApps.Count > 0)
                        {
                            Logger.Debug("[Uninstall Monitor] > Applications Uninstalled > " + string.Join(",", uninstalledApps));

                            var fennoLinInstalledDir = RegistryUtils.GetFennoLinInstallPath();
                            // Without an install path nothing is removed from installedApps, so
                            // the same apps are tried again on the next pass.
                            if (!string.IsNullOrEmpty(fennoLinInstalledDir))
                            {
                                var shouldPopup = this.ShouldShowPopup();
                                var updaterProcessActive = this.isProcessActive(Constants.FennoLinUpdaterAppName);
                                var cyberlabProcessActive = this.isProcessActive(Constants.FennoLinAppName);

                                Logger.Debug($"[Uninstall Monitor] > Show Rules > ShouldShow: {shouldPopup}; Cyberlab Running: {cyberlabProcessActive}; Updater Running: {updaterProcessActive}");

                                // The popup setting and the two process checks gate the automatic
                                // deletion as well as the prompt. When they fail, the app is
                                // dropped at the removal below without any scan.
                                if (shouldPopup && !updaterProcessActive && !cyberlabProcessActive)
                                {
                                    var appToCheck = uninstalledApps.FirstOrDefault();

                                    Logger.Debug("[Uninstall Monitor] > Start Leftovers Scan > Application: " + appToCheck.Name);
                                    // Passes the same first element as appToCheck.
                                    var appLeftovers = this.uninstallerService.ScanUninstalledApp(uninstalledApps.FirstOrDefault());
                                    Logger.Debug($"[Uninstall Monitor] > Leftovers Scan Results > Leftovers: {appLeftovers.Count}");

                                    Logger.Debug("[Uninstall Monitor] > Start Registry Leftovers Scan > Application: " + appToCheck.Name);
                                    var registryLeftovers = this.ScanAppRegistryLeftovers(appToCheck);
                                    Logger.Debug($"[Uninstall Monitor] > Registry Leftovers Scan Results > Leftovers: {registryLeftovers.Count}");

                                    // Deletion happens only when the registration check returns
                                    // Success and the user's MonitoringAction setting is exactly
                                    // the string "1". Any other case takes the prompt path.
                                    var hasActiveSub = subscriptionUtils.getRegistrationStatus("", false) == RegistrationResponseTypes.Success;
                                    var monitoringAction = this.GetFennoLinSetting("MonitoringAction");
                                    if (hasActiveSub && monitoringAction == "1")
                                    {
                                        Logger.Debug("[Uninstall Monitor] > Start Deleting Leftovers");
                                        foreach (var item in appLeftovers)
                                        {
                                            try
                                            {
                                                // Each leftover is mapped to a FileErrorItem marked
                                                // ShouldFix and deleted. A failure on one item is
                                                // reported with its file name, and the loop moves on
                                                // to the next item.
                                                fileErrorRepairUtils.genericDeleteFile(new FileErrorItem()
                                                {
                                                    ErrorId = (int)item.ErrorType,
                                                    Issue = "Application Files",
                                                    FileName = item.FileName,
                                                    FolderName = item.FolderName,
                                                    Description = item.ErrDescription,
                                                    Files = item.nFilesNumber + "",
                                                    TotalSize = item.nFileSize,
                                                    FileCount = (int)item.nFilesNumber,
                                                    IncludeSubFolders = item.IncludeSubFolders,
                                                    ShouldFix = true
                                                }, false, ShredType.Delete);
                                            }
                                            catch (Exception ex)
                                            {
                                                ex.Data.Add("METHOD", "UninstallApps");
                                                ex.Data.Add("FILE", item.FileName);
                                                CrashReporter.Report(ex, ErrorLevel.Error);
                                            }
                                        }
                                        Logger.Debug("[Uninstall Monitor] > Stop Deleting Leftovers");

                                        Logger.Debug("[Uninstall Monitor] > Start Deleting Registry Leftovers");
                                        RegistryRepairUtils registryRepairUtils = new RegistryRepairUtils(Logger);
                                        foreach (var item in registryLeftovers)
                                        {
                                            // As with file deletion, a failure on one key is
                                            // reported with its path and the loop moves on, so the
                                            // app is still removed below.
                                            try
                                            {
                                                registryRepairUtils.DeleteRegistryKey(item);
                                            }
                                            catch (Exception ex)
                                            {
                                                ex.Data.Add("METHOD", "UninstallApps");
                                                ex.Data.Add("KEY", item);
                                                CrashReporter.Report(ex, ErrorLevel.Error);
                                            }
                                        }
                                        Logger.Debug("[Uninstall Monitor] > Stop Deleting Registry Leftovers");
                                    }
                                    else
                                    {
                                        // Only file leftovers decide this: with none, no prompt is
                                        // shown even if registry leftovers exist. The continue
                                        // skips the removal at the end of this block, so the app
                                        // is removed here instead.
                                        if (appLeftovers.Count == 0)
                                        {
                                            Logger.Debug("[Uninstall Monitor] > No Leftovers. Move on");
                                            installedApps.Remove(uninstalledApps.FirstOrDefault());
                                            continue;
                                        }

                                        // The payload holds the app's name, size and version, the
                                        // file leftovers as FileErrorItem objects, and the
                                        // registry key paths as strings.
                                        var jsonObject = JsonConvert.SerializeObject(new
                                        {
                                            Name = appToCheck.Name,
                                            Size = appToCheck.Size,
                                            Version = appToCheck.Version,
                                            FilesLeft = appLeftovers.Select((fileFix) =>
                                            {
                                                return new Models.FileErrorItem()
                                                {
                                                    ErrorId = (int)fileFix.ErrorType,
                                                    Issue = "Application Files",
                                                    FileName = fileFix.FileName,
                                                    FolderName = fileFix.FolderName,
                                                    Description = fileFix.ErrDescription,
                                                    Files = fileFix.nFilesNumber + "",
                                                    TotalSize = fileFix.nFileSize,
                                                    FileCount = (int)fileFix.nFilesNumber,
                                                    IncludeSubFolders = fileFix.IncludeSubFolders,
                                                    ShouldFix = true
                                                };
                                            }),
                                            RegKeysLeft = registryLeftovers
                                        });
                                        // The file stores Base64 text of the UTF-8 JSON bytes, not
                                        // the JSON itself.
                                        byte[] jsonObjectBytes = System.Text.Encoding.UTF8.GetBytes(jsonObject);

                                        Logger.Debug("[Uninstall Monitor] >  Leftover Data: " + jsonObject);

                                        var leftoverFilePath = Path.Combine(fennoLinInstalledDir, "leftovers");
                                        // Any earlier leftovers file is deleted first, so the file
                                        // only ever describes the most recent app.
                                        if (File.Exists(leftoverFilePath))
                                        {
                                            File.Delete(leftoverFilePath);
                                            Logger.Debug("[Uninstall Monitor] >  Leftover File Created: " + leftoverFilePath);
                                        }
                                        File.WriteAllText(leftoverFilePath, Convert.ToBase64String(jsonObjectBytes));
                                        Logger.Debug("[Uninstall Monitor] >  Leftover File Created: " + leftoverFilePath);

                                        Logger.Debug("[Uninstall Monitor] > Opening Popup");
                                        // Starts the updater as the current user with
                                        // "--appuninstalled". The executable path is repeated at
                                        // the front of the command line, in the place a program
                                        // name normally takes.
                                        ProcessExtensions.StartProcessAsCurrentUser(Path.Combine(fennoLinInstalledDir, Constants.FennoLinUpdaterAppFileName), Path.Combine(fennoLinInstalledDir, Constants.FennoLinUpdaterAppFileName) + " --appuninstalled", null, true);
                                        Logger.Debug("[Uninstall Monitor] > Popup Opened");
                                    }
                                }

                                // Drops the handled app from the baseline, so it is not processed
                                // again on the next pass.
                                installedApps.Remove(uninstalledApps.FirstOrDefault());
                                Logger.Debug("[Uninstall Monitor] > Application Removed from Installed > " + uninstalledApps.FirstOrDefault().Name);
                            }
                            else
                            {
                                Logger.Debug("[Uninstall Monitor] > Unable to get Cyberlab Installed Path");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.Data.Add("METHOD", "ServiceLoop");
                        CrashReporter.Report(ex, ErrorLevel.Error);
                    }
                }
            });

            try
            {
                this.worker.Start();
            }
            catch (Exception ex)
            {
                ex.Data.Add("Service Start", "");
                CrashReporter.ReportIgnoreSettings(ex, ErrorLevel.Error);
            }
        }

        protected override void OnStop()
        {
            // Thread.Abort raises ThreadAbortException inside the worker, which ends the polling
            // loop.
            this.worker.Abort();
        }

        /// <summary>
        /// Compares names exactly and case-sensitively with Process.ProcessName, which has no
        /// ".exe" extension. If enumerating processes throws, the result is false.
        /// </summary>
        public bool isProcessActive(string processName)
        {
            var procFound = false;
            try
            {
                var processes = new List<Process>(Process.GetProcesses());
                foreach (var proc in processes)
                {
                    if (proc.ProcessName == processName)
                    {
                        procFound = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }

            return procFound;
        }

        /// <summary>
        /// Combines the uninstall-popup flag across every user profile under HKEY_USERS with AND,
        /// starting from true. Profiles without the product key, or with an empty value, do not
        /// take part.
        /// </summary>
        public bool ShouldShowPopup()
        {
            bool shouldShow = true;

            using (var usersKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.Users, RegistryView.Registry64))
            {
                foreach (var userProfileKey in usersKey.GetSubKeyNames())
                {
                    using (var fennoLinKey = usersKey.OpenSubKey(userProfileKey + "\\Software\\Cyberlab", false))
                    {
                        if (fennoLinKey == null)
                        {
                            continue;
                        }

                        var isUninstallPopupEnabledString = fennoLinKey.GetValue("IsUninsatllAppPopupEnabled") as string;

                        if (!string.IsNullOrEmpty(isUninstallPopupEnabledString))
                        {
                            // Any non-empty value other than "1" turns the result false for good.
                            // For example, profiles holding "1" and "0" give false.
                            shouldShow = shouldShow && (isUninstallPopupEnabledString == "1");
                        }
                    }
                }
            }

            return shouldShow;
        }

        /// <summary>
        /// Returns the product key path relative to HKEY_USERS for the profile whose Volatile
        /// Environment DOMAIN\USERNAME matches the WMI user. With no match, it falls back to the
        /// last enumerated profile that has the key, or null if none has it.
        /// </summary>
        public string GetCurrentLoggedUserFennoLinRegistry()
        {
            var currentUser = this.GetCurrentlyLoggedUser();
            string lastRegKey = null;
            using (var usersKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.Users, RegistryView.Registry64))
            {
                foreach (var userProfileKey in usersKey.GetSubKeyNames())
                {
                    using (var volatileEnvironmentKey = usersKey.OpenSubKey(userProfileKey + "\\Volatile Environment", false))
                    {
                        if (volatileEnvironmentKey != null)
                        {
                            var userDomain = volatileEnvironmentKey.GetValue("USERDOMAIN") as string;
                            var userName = volatileEnvironmentKey.GetValue("USERNAME") as string;

                            if (!string.IsNullOrEmpty(userDomain) && !string.IsNullOrEmpty(userName))
                            {
                                var userKey = userDomain + "\\" + userName;
                                if (userKey == currentUser)
                                {
                                    using (var fennoLinKey = usersKey.OpenSubKey(userProfileKey + "\\Software\\Cyberlab", false))
                                    {
                                        if (fennoLinKey != null)
                                        {
                                            // RegistryKey.Name starts with "HKEY_USERS\", which is
                                            // 11 characters, so for example
                                            // "HKEY_USERS\X\Software\K" becomes "X\Software\K".
                                            // The result can be opened again under the Users hive.
                                            return fennoLinKey.Name.Substring(11, fennoLinKey.Name.Length - 11);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Runs for every profile, so a later profile that has the key overwrites
                    // lastRegKey. The value from the last such profile wins.
                    using (var fennoLinKey = usersKey.OpenSubKey(userProfileKey + "\\Software\\Cyberlab", false))
                    {
                        if (fennoLinKey != null)
                        {
                            lastRegKey = fennoLinKey.Name.Substring(11, fennoLinKey.Name.Length - 11);
                        }
                    }
                }
            }

            return lastRegKey;
        }

        /// <summary>
        /// Reads one value from the current user's product key. It returns null when no key is
        /// found, when the value is missing, or when the value is not a string, because of the
        /// as-cast.
        /// </summary>
        public string GetFennoLinSetting(string settingName)
        {
            var fennoLinRegistryPath = this.GetCurrentLoggedUserFennoLinRegistry();
            if (fennoLinRegistryPath != null)
            {
                using (var usersKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.Users, RegistryView.Registry64))
                {
                    using (var fennoLinKey = usersKey.OpenSubKey(fennoLinRegistryPath, false))
                    {
                        if (fennoLinKey != null)
                        {
                            var val = fennoLinKey.GetValue(settingName) as string;
                            if (val != null)
                            {
                                return val;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Asks WMI for the interactive user of the computer. Any failure, such as an empty result
        /// making First throw, yields null.
        /// </summary>
        public string GetCurrentlyLoggedUser()
        {
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem"))
                using (var results = searcher.Get())
                {
                    return (string)results.Cast<System.Management.ManagementBaseObject>().First()["UserName"];
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Compares the live service list with the stored baseline by name, records removals with a
        /// timestamp, and collects services that are new. It returns true only after launching the
        /// services popup, and every exception gives false.
        /// </summary>
        public bool HandleNewServices()
        {
            try
            {
                var newServices = new List<Services.Models.AdvancedTools.HardwareMonitor.WindowsService>();
                var currentServices = this.uninstallerService.GetInstalledServices();
                if (currentServices != null && currentServices.Count > 0)
                {
                    // The first non-empty listing only sets the baseline, so services that already
                    // exist at start-up never cause a popup.
                    if (this.installedServices == null || (this.installedServices != null && this.installedServices.Count == 0))
                    {
                        this.installedServices = currentServices;
                        Logger.Debug("[HandleNewServices] > InstalledServices Initialized > " + string.Join(", ", installedServices.Select((s) => s.Name)));
                    }
                    else
                    {
                        Logger.Debug("[HandleNewServices] > CurrentSerivces Initialized > " + string.Join(", ", currentServices.Select((s) => s.Name)));
                        foreach (var svc in this.installedServices.ToList())
                        {
                            // Iterates a copy so that removing from installedServices during the
                            // loop is allowed.
                            if (!currentServices.Any(s => s.Name == svc.Name))
                            {
                                this.installedServices.Remove(svc);

                                // Dictionary.Add throws if an equal key is already present. That
                                // exception is caught by the outer catch and the method returns
                                // false.
                                this.removedService.Add(svc, DateTime.Now);
                                Logger.Debug("[HandleNewServices] > Service Removed from  > InstalledServices" + svc.Name);
                            }
                        }

                        foreach (var svc in currentServices)
                        {
                            if (!this.installedServices.Any(s => s.Name == svc.Name))
                            {
                                // When nothing matches, FirstOrDefault on the dictionary returns a
                                // default pair whose Key is null, which is what the null check
                                // detects.
                                var removedSvc = this.removedService.FirstOrDefault(s => s.Key != null && s.Key.Name == svc.Name);
                                if (removedSvc.Key != null)
                                {
                                    TimeSpan span = DateTime.Now - removedSvc.Value;
                                    // A service that vanished and came back within 5 minutes
                                    // rejoins the baseline silently. For example, one gone at
                                    // minute 0 and back at minute 3 is not reported, while one
                                    // back at minute 6 counts as new if its entry is still
                                    // present.
                                    if (span.TotalMinutes < 5)
                                    {
                                        this.installedServices.Add(svc);
                                        this.removedService.Remove(removedSvc.Key);
                                        continue;
                                    }
                                }

                                // A new service is added to the baseline at once, so it is
                                // reported in at most one pass even if no popup is shown.
                                newServices.Add(svc);
                                this.installedServices.Add(svc);
                                Logger.Debug("[HandleNewServices] > Service Added to InstalledServices and NewServices > " + svc.Name);
                            }
                        }

                        var popupEnabled = this.GetFennoLinSetting("NewServicePopupEnabled");
                        Logger.Debug("[HandleNewServices] > Pre Show > PopupEnabled: " + popupEnabled);
                        Logger.Debug("[HandleNewServices] > Pre Show > NewServices: " + string.Join(", ", newServices.Select((s) => s.Name)));
                        // Services without a name are dropped after logging and before the count
                        // check.
                        newServices = newServices.Where((s) => !string.IsNullOrEmpty(s.Name)).ToList();
                        if (newServices.Count > 0 && popupEnabled == "1")
                        {
                            var fennoLinInstalledDir = RegistryUtils.GetFennoLinInstallPath();
                            if (!string.IsNullOrEmpty(fennoLinInstalledDir))
                            {
                                var updaterProcessActive = this.isProcessActive(Constants.FennoLinUpdaterAppName);
                                var fennoLinProcessActive = this.isProcessActive(Constants.FennoLinAppName);
                                if (!updaterProcessActive && !fennoLinProcessActive)
                                {
                                    // At most five services are passed to the popup. The rest stay
                                    // in the baseline and are not reported later.
                                    if (newServices.Count > 5)
                                    {
                                        newServices = newServices.Take(5).ToList();
                                    }

                                    var finalServices = new List<Services.Models.AdvancedTools.HardwareMonitor.WindowsService>();
                                    foreach (var svc in newServices)
                                    {
                                        // Excludes services whose name equals a DisplayName from
                                        // GetPerUserServices. The registry is enumerated again for
                                        // each candidate service.
                                        if (!this.GetPerUserServices().ToList().Contains(svc.Name))
                                        {
                                            finalServices.Add(svc);
                                        }
                                    }

                                    if (finalServices.Count == 0)
                                    {
                                        return false;
                                    }

                                    Logger.Debug("[HandleNewServices] > Show Data > FinalServices: " + string.Join(", ", finalServices.Select((s) => s.Name)));

                                    var jsonObject = JsonConvert.SerializeObject(finalServices);
                                    byte[] jsonObjectBytes = System.Text.Encoding.UTF8.GetBytes(jsonObject);
                                    // Unlike the leftovers file, the service list is passed on the
                                    // command line as Base64 of UTF-8 JSON, after
                                    // "--serviceinstalled --services".
                                    ProcessExtensions.StartProcessAsCurrentUser(Path.Combine(fennoLinInstalledDir, Constants.FennoLinUpdaterAppFileName), Path.Combine(fennoLinInstalledDir, Constants.FennoLinUpdaterAppFileName) + " --serviceinstalled --services " + Convert.ToBase64String(jsonObjectBytes), null, true);
                                    return true;
                                }
                            }
                        }

                        // Purges removal records older than 5 minutes. This runs only when no
                        // popup was launched and the method did not return early above.
                        foreach (var item in this.removedService.Where(s => s.Key != null && s.Value < DateTime.Now.AddMinutes(-5)).ToList())
                        {
                            this.removedService.Remove(item.Key);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Lazily yields the DisplayName of each service key under HKLM whose Type value, read as
        /// text, is "224". The registry keys stay open until the enumeration finishes or is
        /// disposed.
        /// </summary>
        private IEnumerable<string> GetPerUserServices()
        {
            using (var registry = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (var servicesKey = registry.OpenSubKey(@"SYSTEM\CurrentControlSet\Services", false))
                {
                    var services = servicesKey.GetSubKeyNames();
                    foreach (var serviceKeyName in services)
                    {
                        using (var service = servicesKey.OpenSubKey(serviceKeyName, false))
                        {
                            var serviceType = service.GetValue("Type");
                            var displayName = service.GetValue("DisplayName");
                            if (serviceType != null && displayName != null && serviceType.ToString() == "224")
                            {
                                yield return displayName.ToString();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gathers key paths from SOFTWARE in both registry views of LocalMachine and CurrentUser
        /// whose names equal the app name, plus the app's own registered key if it still exists.
        /// An exception stops the scan and returns the paths gathered so far.
        /// </summary>
        private List<string> ScanAppRegistryLeftovers(InstalledAppModel installedAppModel)
        {
            List<string> keyPaths = new List<string>();
            try
            {
                keyPaths.AddRange(ScanRegKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64, installedAppModel.Name));
                keyPaths.AddRange(ScanRegKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32, installedAppModel.Name));
                // CurrentUser here is the hive of the account the service process runs under, not
                // the interactive user's hive.
                keyPaths.AddRange(ScanRegKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64, installedAppModel.Name));
                keyPaths.AddRange(ScanRegKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry32, installedAppModel.Name));

                using (var baseKey = RegistryKey.OpenBaseKey(installedAppModel.RegistryHive, installedAppModel.RegistryView))
                {
                    using (var installedAppKey = baseKey.OpenSubKey(installedAppModel.RegistryKey))
                    {
                        if (installedAppKey != null)
                        {
                            // Adds the full key name, including the hive prefix, in the same form
                            // ScanRegKey returns.
                            keyPaths.Add(installedAppKey.Name);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }

            return keyPaths;
        }

        /// <summary>
        /// Checks only the direct subkeys of SOFTWARE, using a case-insensitive whole-name match on
        /// the app name. For example, app "Foo" matches "foo" and returns
        /// "HKEY_LOCAL_MACHINE\SOFTWARE\foo", but not "FooSoft".
        /// </summary>
        public static List<string> ScanRegKey(RegistryHive hive, RegistryView registryView, string appName)
        {
            var keyPaths = new List<string>();

            string softwarePath = @"SOFTWARE";

            using (var baseKey = RegistryKey.OpenBaseKey(hive, registryView))
            {
                using (var key = baseKey.OpenSubKey(softwarePath))
                {
                    foreach (var subkey in key.GetSubKeyNames().Where(k => k.ToLower() == appName.ToLower()).ToList())
                    {
                        keyPaths.Add(key.Name + "\\" + subkey);
                    }
                    return keyPaths;
                }
            }
        }

        /// <summary>
        /// Builds a new logger on every access, re-reading the install path and the
        /// IsLogReportsEnabled setting each time. GetFennoLinSetting does not log, so reading the
        /// setting here does not call back into this property.
        /// </summary>
        private ILog Logger
        {
            get
            {
                try
                {
                    // The value is 0 when the user's IsLogReportsEnabled is "1" and 4 otherwise.
                    // It is passed unchanged to LoggerNLog.
                    int logType = 4;
                    if (this.GetFennoLinSetting("IsLogReportsEnabled") == "1")
                    {
                        logType = 0;
                    }
                    // If the install path is null, Path.Combine throws, and the catch falls back
                    // to a no-op logger.
                    return new LoggerNLog(Path.Combine(RegistryUtils.GetFennoLinInstallPath(), "logs", "Cyberlab.Uninstaller.log"), logType, false, true);
                }
                catch (Exception ex)
                {
                }
                return new LoggerNoLog();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName must equal the name under which the service is registered with the Service
        /// Control Manager.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "CyberlabUninstaller";
        }
    }
}
