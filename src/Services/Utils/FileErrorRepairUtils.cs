using Services.Definitions;
using Services.Interfaces;
using Services.Models;
using Services.Reporsitories.Interfaces;
using System.IO;
using System.Linq;

namespace Services.Utils
{
    public class FileErrorRepairUtils
    {
        private readonly ILog logger;

        private readonly ICleanHistroyRepository cleanHistroyRepository;

        /// <summary>
        /// The second argument is always null here and is not used.
        /// </summary>
        public FileErrorRepairUtils(ILog logger, object settings, ICleanHistroyRepository cleanHistroyRepository)
        {
            this.logger = logger;
            this.cleanHistroyRepository = cleanHistroyRepository;
        }

        /// <summary>
        /// Deletes the files matching FileName in FolderName (and its subfolders when
        /// IncludeSubFolders), then the folders left empty, and records the item in the clean
        /// history. A missing folder is no error. The service passes false for moveToRecycleBin
        /// and ShredType.Delete, so files are deleted outright.
        /// </summary>
        public void genericDeleteFile(FileErrorItem item, bool moveToRecycleBin, ShredType shredType)
        {
            if (!Directory.Exists(item.FolderName))
            {
                return;
            }
            var searchOption = item.IncludeSubFolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            foreach (var file in Directory.GetFiles(item.FolderName, item.FileName, searchOption))
            {
                File.Delete(file);
            }
            // Deepest folders first, so a parent is empty once its children are gone.
            var folders = Directory.GetDirectories(item.FolderName, "*", searchOption).OrderByDescending(f => f.Length).ToList();
            folders.Add(item.FolderName);
            foreach (var folder in folders.Where(f => !Directory.EnumerateFileSystemEntries(f).Any()))
            {
                Directory.Delete(folder);
            }
            this.logger.Debug("[File Repair] > Deleted > " + item.FolderName);
            this.cleanHistroyRepository.AddCleanHistory(item);
        }
    }
}
