namespace Services.Models
{
    /// <summary>
    /// A leftover to delete; also serialised into the leftovers file.
    /// </summary>
    public class FileErrorItem
    {
        public int ErrorId { get; set; }

        public string Issue { get; set; }

        public string FileName { get; set; }

        public string FolderName { get; set; }

        public string Description { get; set; }

        public string Files { get; set; }

        public long TotalSize { get; set; }

        public int FileCount { get; set; }

        public bool IncludeSubFolders { get; set; }

        public bool ShouldFix { get; set; }
    }
}
