using System;
using System.Diagnostics;

namespace Services.Utils
{
    public static class ProcessExtensions
    {
        /// <summary>
        /// Starts appPath with the part of cmdLine after the repeated appPath as its arguments.
        /// The service already runs as the user, so a plain Process.Start is that. Returns whether
        /// the process started.
        /// </summary>
        public static bool StartProcessAsCurrentUser(string appPath, string cmdLine, string workDir, bool visible)
        {
            var arguments = cmdLine.StartsWith(appPath) ? cmdLine.Substring(appPath.Length).Trim() : cmdLine;
            var startInfo = new ProcessStartInfo(appPath, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = !visible
            };
            if (workDir != null)
            {
                startInfo.WorkingDirectory = workDir;
            }
            try
            {
                return Process.Start(startInfo) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
