/*
 * Tests the two repair helpers against real files and registry keys. The first test deletes a
 * folder tree and checks the clean-history record. The second deletes a registry key tree and
 * checks that an unknown hive is rejected. The first test removes its install key and folder in a
 * finally block.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Services.Definitions;
using Services.Infrastructure;
using Services.Models;
using Services.Reporsitories;
using Services.Utils;
using System;
using System.IO;
using Xunit;

namespace Tests
{
    public class RepairTests
    {
        [Fact]
        public void GenericDeleteFileRemovesTheFolderAndRecordsIt()
        {
            // A Guid in the name keeps runs from sharing a folder.
            var installPath = Path.Combine(Path.GetTempPath(), "FennoLinRepair" + Guid.NewGuid().ToString("N"));
            var folder = Path.Combine(installPath, "App");
            Directory.CreateDirectory(Path.Combine(folder, "Sub"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
            File.WriteAllText(Path.Combine(folder, "Sub", "b.txt"), "bb");
            // CleanHistroyRepository finds the history file through this InstallPath value, so the
            // value must exist before the delete.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Cyberlab").SetValue("InstallPath", installPath);
            try
            {
                var logger = new LoggerNoLog();
                var repairUtils = new FileErrorRepairUtils(logger, null, new CleanHistroyRepository(logger));
                // Pattern * with IncludeSubFolders removes a.txt and Sub\b.txt, then Sub and the
                // folder itself once they are empty.
                repairUtils.genericDeleteFile(new FileErrorItem { FileName = "*", FolderName = folder, TotalSize = 3, IncludeSubFolders = true }, false, ShredType.Delete);

                Assert.False(Directory.Exists(folder));
                // Exactly one record is expected, because the new install folder starts with no
                // history file.
                var history = JArray.Parse(File.ReadAllText(Path.Combine(installPath, "cleanhistory.json")));
                Assert.Equal(folder, (string)Assert.Single(history)["Folder"]);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Cyberlab");
                // Recursive, since installPath still holds cleanhistory.json.
                Directory.Delete(installPath, true);
            }
        }

        [Fact]
        public void DeleteRegistryKeyRemovesTheTreeAndRejectsAnUnknownHive()
        {
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\FennoLinRepairTest\Sub").SetValue("Left", "1");
            var repairUtils = new RegistryRepairUtils(new LoggerNoLog());

            // The subkey Sub and its value must go with the tree.
            repairUtils.DeleteRegistryKey(@"HKEY_LOCAL_MACHINE\SOFTWARE\FennoLinRepairTest");

            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\FennoLinRepairTest"));
            // A hive name outside the three mapped ones must throw ArgumentException.
            Assert.Throws<ArgumentException>(() => repairUtils.DeleteRegistryKey(@"HKEY_NOWHERE\SOFTWARE\FennoLinRepairTest"));
        }
    }
}
