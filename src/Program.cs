/*
 * Runs FennoLinUninstaller as a Windows service; ServiceBase.Run blocks until it stops.
 */
using System.ServiceProcess;

namespace SydeFen
{
    internal static class Program
    {
        private static void Main()
        {
            ServiceBase.Run(new FennoLinUninstaller());
        }
    }
}
