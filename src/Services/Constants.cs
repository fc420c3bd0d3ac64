namespace Services
{
    public static class Constants
    {
        /// <summary>
        /// Process names, without extension, as Process.ProcessName gives them.
        /// </summary>
        public const string FennoLinAppName = "Cyberlab";

        public const string FennoLinUpdaterAppName = "CyberlabUpdater";

        public const string FennoLinUpdaterAppFileName = "CyberlabUpdater.exe";
    }
}
