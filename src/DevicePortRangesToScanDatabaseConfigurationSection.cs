using System.Configuration;

namespace BranoRa
{
    /// <summary>
    /// Configuration section that holds the list of port ranges to scan.
    /// </summary>
    public class DevicePortRangesToScanDatabaseConfigurationSection : ConfigurationSection
    {
        public DevicePortRangesToScanDatabaseConfigurationSection()
        {
        }

        [ConfigurationProperty("DevicePortRangesToScanDatabase")]
        public DevicePortRangesToScanElementCollection DevicePortRangesToScanDatabaseElement
        {
            get { return (DevicePortRangesToScanElementCollection)this["DevicePortRangesToScanDatabase"]; }
            set { this["DevicePortRangesToScanDatabase"] = value; }
        }
    }
}
