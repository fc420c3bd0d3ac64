/*
 * Describes one installed app as read from an Uninstall registry key, with value equality over all
 * six properties.
 */
using Microsoft.Win32;

namespace Services.Model.Uninstaller
{
    public class InstalledAppModel
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public string Size { get; set; }

        public RegistryHive RegistryHive { get; set; }

        public RegistryView RegistryView { get; set; }

        /// <summary>
        /// The app's Uninstall key path, relative to its hive.
        /// </summary>
        public string RegistryKey { get; set; }

        /// <summary>
        /// Strings are compared with ==, so two null Versions count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is InstalledAppModel other && this.Name == other.Name && this.Version == other.Version && this.Size == other.Size
                && this.RegistryHive == other.RegistryHive && this.RegistryView == other.RegistryView && this.RegistryKey == other.RegistryKey;
        }

        public override int GetHashCode()
        {
            // Equal objects join to the same text and so hash alike; a null property joins as
            // empty, e.g. Name "A" with Version null gives "A||...".
            return (this.Name + "|" + this.Version + "|" + this.Size + "|" + this.RegistryHive + "|" + this.RegistryView + "|" + this.RegistryKey).GetHashCode();
        }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
