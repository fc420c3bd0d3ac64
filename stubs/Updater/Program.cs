/*
 * Stand-in for the product's updater program (CyberlabUpdater.exe), which is not part of this
 * project. It prints what the service hands it instead of showing the popups:
 * "--serviceinstalled --services <Base64>" prints each new service's name, and
 * "--appuninstalled" prints the leftovers file that lies beside it.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Text;

namespace CyberlabUpdater
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var index = Array.IndexOf(args, "--services");
            if (Array.IndexOf(args, "--serviceinstalled") >= 0 && index >= 0 && index + 1 < args.Length)
            {
                foreach (var service in JArray.Parse(Decode(args[index + 1])))
                {
                    Console.WriteLine("New service: " + service["Name"]);
                }
                return 0;
            }
            if (Array.IndexOf(args, "--appuninstalled") >= 0)
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "leftovers");
                var leftovers = JObject.Parse(Decode(File.ReadAllText(path)));
                Console.WriteLine("Uninstalled: " + leftovers["Name"]);
                foreach (var file in leftovers["FilesLeft"])
                {
                    Console.WriteLine("Folder left: " + file["FolderName"] + " (" + file["FileCount"] + " files, " + file["TotalSize"] + " bytes)");
                }
                foreach (var key in leftovers["RegKeysLeft"])
                {
                    Console.WriteLine("Registry key left: " + key);
                }
                return 0;
            }
            Console.Error.WriteLine("usage: CyberlabUpdater.exe --serviceinstalled --services <Base64> | --appuninstalled");
            return 1;
        }

        private static string Decode(string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }
    }
}
