namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class WindowsService
    {
        /// <summary>
        /// The service's display name.
        /// </summary>
        public string Name { get; set; }
    }
}
