/*
 * Appends one record per cleaned item to a JSON history file in the install folder, reading the
 * whole file and rewriting it on each call.
 */
using Newtonsoft.Json.Linq;
using Services.Interfaces;
using Services.Models;
using Services.Reporsitories.Interfaces;
using Services.Utils;
using System;
using System.IO;

namespace Services.Reporsitories
{
    /// <summary>
    /// Keeps the cleaned items (name, folder, size, date) as a JSON array in cleanhistory.json in
    /// the install folder.
    /// </summary>
    public class CleanHistroyRepository : ICleanHistroyRepository
    {
        private readonly ILog logger;

        public CleanHistroyRepository(ILog logger)
        {
            this.logger = logger;
        }

        public void AddCleanHistory(FileErrorItem item)
        {
            // GetFennoLinInstallPath returns null when InstallPath is missing, and Path.Combine
            // then throws ArgumentNullException.
            var historyFilePath = Path.Combine(RegistryUtils.GetFennoLinInstallPath(), "cleanhistory.json");
            // An existing file must hold a JSON array or JArray.Parse throws; a missing file
            // starts an empty array.
            var history = File.Exists(historyFilePath) ? JArray.Parse(File.ReadAllText(historyFilePath)) : new JArray();
            history.Add(new JObject
            {
                ["Name"] = item.FileName,
                ["Folder"] = item.FolderName,
                ["Size"] = item.TotalSize,
                ["Date"] = DateTime.Now
            });
            // Writes the whole array back as indented JSON, replacing the file.
            File.WriteAllText(historyFilePath, history.ToString());
            this.logger.Debug("[Clean History] > Added > " + item.FolderName);
        }
    }
}
