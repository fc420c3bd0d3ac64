using Microsoft.Win32;

namespace Services.Utils
{
    public static class RegistryUtils
    {
        /// <summary>
        /// The InstallPath value of HKLM SOFTWARE\Cyberlab, or null when it is missing.
        /// </summary>
        public static string GetFennoLinInstallPath()
        {
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Cyberlab"))
            {
                return key?.GetValue("InstallPath") as string;
            }
        }
    }
}
