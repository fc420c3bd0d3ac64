/*
 * Integration tests that run FennoLinUninstaller in-process through a subclass exposing OnStart
 * and OnStop, against registry keys and folders the tests create. The constructor points HKLM
 * SOFTWARE\Cyberlab at a fresh temporary install folder holding a shell script named like the
 * updater, and writes settings under one HKEY_USERS profile. Dispose deletes every key recorded in
 * machineKeys, both test profiles and every recorded folder that still exists. Tests wait 16
 * seconds before checking how the running service reacted. Parallel runs are turned off for the
 * assembly because all tests share the same registry paths.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Services.Model.Uninstaller;
using SydeFen;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs the service against keys made in Mono's registry: HKLM SOFTWARE\Cyberlab points the
    /// install path at a temporary folder holding a fake updater, and one HKEY_USERS profile holds
    /// the settings. Everything is removed afterwards.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Subkey of HKEY_USERS; Dispose also removes Profile + "2", which
        /// SettingsAreReadFromTheUserProfiles creates.
        /// </summary>
        private const string Profile = "FennoLinTestProfile";
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own install folder.
        /// </summary>
        private readonly string installPath = Path.Combine(Path.GetTempPath(), "FennoLinTest" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Seeded with the install key; AddMachineKey appends every key it creates.
        /// </summary>
        private readonly List<string> machineKeys = new List<string> { @"SOFTWARE\Cyberlab" };
        private readonly List<string> folders = new List<string>();
        private readonly RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        private readonly RegistryKey users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);

        /// <summary>
        /// Stop uses new to hide ServiceBase.Stop and call OnStop directly.
        /// </summary>
        private class TestService : FennoLinUninstaller
        {
            public void Start() => OnStart(new string[0]);

            public new void Stop() => OnStop();
        }

        public ServiceTests()
        {
            Directory.CreateDirectory(installPath);
            folders.Add(installPath);
            var updater = Path.Combine(installPath, "CyberlabUpdater.exe");
            // The script writes its arguments, space-separated, to updater-args beside it, so
            // tests can read what the service passed.
            File.WriteAllText(updater, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/updater-args\"\n");
            // WaitForExit makes sure the script is executable before any test starts the service.
            System.Diagnostics.Process.Start("chmod", "+x " + updater).WaitForExit();
            machine.CreateSubKey(@"SOFTWARE\Cyberlab").SetValue("InstallPath", installPath);
            // Settings are string values; tests override single ones with SetSetting.
            SetSetting(Profile, "IsUninsatllAppPopupEnabled", "1");
            SetSetting(Profile, "NewServicePopupEnabled", "1");
            SetSetting(Profile, "MonitoringAction", "0");
            SetSetting(Profile, "IsLogReportsEnabled", "1");
        }

        public void Dispose()
        {
            foreach (var key in machineKeys)
            {
                // false ignores keys already gone, such as the Uninstall keys a test deletes
                // itself.
                machine.DeleteSubKeyTree(key, false);
            }
            users.DeleteSubKeyTree(Profile, false);
            users.DeleteSubKeyTree(Profile + "2", false);
            foreach (var folder in folders.Where(Directory.Exists))
            {
                Directory.Delete(folder, true);
            }
        }

        private void SetSetting(string profile, string name, string value)
        {
            // CreateSubKey opens an existing key, so later calls overwrite single values.
            using (var key = users.CreateSubKey(profile + @"\Software\Cyberlab"))
            {
                key.SetValue(name, value);
            }
        }

        private void AddMachineKey(string path, string name, object value)
        {
            // Recorded before creation, so Dispose removes the key even if SetValue throws.
            machineKeys.Add(path);
            using (var key = machine.CreateSubKey(path))
            {
                key.SetValue(name, value);
            }
        }

        private static string Decode(string base64) => Encoding.UTF8.GetString(Convert.FromBase64String(base64));

        /// <summary>
        /// The assertions after each call expect the running service to have made a pass within
        /// these 16 seconds.
        /// </summary>
        private static void WaitForPass() => Thread.Sleep(16000);

        [Fact]
        public void RunningServiceLogsEachPassOnlyWhenLogReportsAreEnabled()
        {
            SetSetting(Profile, "IsLogReportsEnabled", "0");
            var logFile = Path.Combine(installPath, "logs", "Cyberlab.Uninstaller.log");
            var service = new TestService();
            service.Start();
            try
            {
                WaitForPass();
                // Passes when the log file is absent or lacks the loop marker.
                Assert.False(File.Exists(logFile) && File.ReadAllText(logFile).Contains("[SERVICE LOOP]"));

                // Changed while the service runs, so the test expects the setting to be read again
                // on a later pass.
                SetSetting(Profile, "IsLogReportsEnabled", "1");
                WaitForPass();
                Assert.Contains("[SERVICE LOOP]", File.ReadAllText(logFile));
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void NewServiceStartsTheUpdaterUnlessItIsPerUser()
        {
            AddMachineKey(ServicesKey + "FennoLinBaseSvc", "DisplayName", "FennoLin Base Service");
            // Type 16 has bit 0x10 set. Created before Start, this service must not count as new,
            // so HandleNewServices returns false.
            machine.OpenSubKey(ServicesKey + "FennoLinBaseSvc", true).SetValue("Type", 16);
            var service = new TestService();
            service.Start();
            try
            {
                Assert.False(service.HandleNewServices());

                AddMachineKey(ServicesKey + "FennoLinPerUserSvc", "DisplayName", "FennoLin Per User Service");
                // 224 & 0x30 = 0x20, so GetInstalledServices lists this service, yet the test
                // still expects false.
                machine.OpenSubKey(ServicesKey + "FennoLinPerUserSvc", true).SetValue("Type", 224);
                Assert.False(service.HandleNewServices());

                AddMachineKey(ServicesKey + "FennoLinNewSvc", "DisplayName", "FennoLin New Service");
                machine.OpenSubKey(ServicesKey + "FennoLinNewSvc", true).SetValue("Type", 16);
                // A Type 16 service added after Start must return true and launch the updater.
                Assert.True(service.HandleNewServices());
                var argsFile = Path.Combine(installPath, "updater-args");
                // Polls up to 50 times at 100 ms, about 5 seconds, because the script runs
                // asynchronously.
                for (var i = 0; i < 50 && !File.Exists(argsFile); i++)
                {
                    Thread.Sleep(100);
                }
                // Splitting on spaces works because a Base64 argument holds no spaces.
                var args = File.ReadAllText(argsFile).Trim().Split(' ');
                Assert.Equal(new[] { "--serviceinstalled", "--services" }, args.Take(2));
                // The third argument is Base64 of a UTF-8 JSON array holding only the newly added
                // service.
                Assert.Equal(new[] { "FennoLin New Service" }, JArray.Parse(Decode(args[2])).Select(s => (string)s["Name"]));
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void UninstalledAppLeavesALeftoversFileUnlessBlacklisted()
        {
            AddMachineKey(UninstallKey + "FennoLinTestApp", "DisplayName", "FennoLinTestApp");
            // The test expects removing this app to write no leftovers file, and the app to stay
            // in installedApps.
            AddMachineKey(UninstallKey + "FennoLinBlacklisted", "DisplayName", "Microsoft FennoLin Tool");
            AddMachineKey(@"SOFTWARE\FennoLinTestApp", "Left", "1");
            // The Suite key's name only starts with the app name, so it must stay out of
            // RegKeysLeft.
            AddMachineKey(@"SOFTWARE\FennoLinTestAppSuite", "Other", "1");
            // ApplicationData is one of the roots ScanUninstalledApp searches; the Suite folder
            // checks the whole-name match.
            var leftoverFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FennoLinTestApp");
            folders.Add(leftoverFolder);
            folders.Add(leftoverFolder + "Suite");
            Directory.CreateDirectory(leftoverFolder);
            Directory.CreateDirectory(leftoverFolder + "Suite");
            // A single file, so FileCount must be 1.
            File.WriteAllText(Path.Combine(leftoverFolder, "settings.ini"), "left behind");
            var leftoversFile = Path.Combine(installPath, "leftovers");
            var service = new TestService();
            service.Start();
            try
            {
                // Removed after Start, so the service has already seen the app installed.
                machine.DeleteSubKeyTree(UninstallKey + "FennoLinBlacklisted");
                WaitForPass();
                Assert.False(File.Exists(leftoversFile));

                machine.DeleteSubKeyTree(UninstallKey + "FennoLinTestApp");
                WaitForPass();
                // The leftovers file holds Base64 of UTF-8 JSON with Name, FilesLeft and
                // RegKeysLeft.
                var leftovers = JObject.Parse(Decode(File.ReadAllText(leftoversFile)));
                Assert.Equal("FennoLinTestApp", (string)leftovers["Name"]);
                var file = Assert.Single(leftovers["FilesLeft"]);
                Assert.Equal(leftoverFolder, (string)file["FolderName"]);
                Assert.Equal(1, (int)file["FileCount"]);
                Assert.Contains(leftovers["RegKeysLeft"], k => ((string)k).Equals(@"HKEY_LOCAL_MACHINE\SOFTWARE\FennoLinTestApp", StringComparison.OrdinalIgnoreCase));
                Assert.DoesNotContain(leftovers["RegKeysLeft"], k => ((string)k).EndsWith("Suite", StringComparison.OrdinalIgnoreCase));
                // Reads the private installedApps list by reflection.
                var installedApps = (List<InstalledAppModel>)typeof(FennoLinUninstaller).GetField("installedApps", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
                Assert.DoesNotContain(installedApps, a => a.Name == "FennoLinTestApp");
                Assert.Contains(installedApps, a => a.Name == "Microsoft FennoLin Tool");
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void SettingsAreReadFromTheUserProfiles()
        {
            var service = new TestService();
            // Settings are read from HKEY_USERS profiles without starting the service; an unknown
            // name gives null.
            Assert.Equal("1", service.GetFennoLinSetting("NewServicePopupEnabled"));
            Assert.Null(service.GetFennoLinSetting("NoSuchSetting"));
            Assert.True(service.ShouldShowPopup());

            // A second profile with this popup off must make ShouldShowPopup false, although the
            // first profile has it on.
            SetSetting(Profile + "2", "IsUninsatllAppPopupEnabled", "0");
            Assert.False(service.ShouldShowPopup());
        }
    }
}
