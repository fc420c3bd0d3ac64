/*
 * Holds one leftover folder found by ScanUninstalledApp: its path, the file pattern "*", its file
 * count and byte total, with subfolders included.
 */
using Services.Definitions;

namespace Services.Model.Uninstaller
{
    /// <summary>
    /// A folder an uninstalled app left behind.
    /// </summary>
    public class LeftoverItem
    {
        public ErrorType ErrorType { get; set; }

        public string FileName { get; set; }

        public string FolderName { get; set; }

        public string ErrDescription { get; set; }

        public long nFilesNumber { get; set; }

        public long nFileSize { get; set; }

        public bool IncludeSubFolders { get; set; }
    }
}
