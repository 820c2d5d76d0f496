/*
 * Configuration section that exposes the device collection stored under the "DeviceDatabase"
 * element.
 */
using System.Configuration;

namespace BranoRa
{
    public class DeviceDatabaseConfigurationSection : ConfigurationSection
    {
        public DeviceDatabaseConfigurationSection()
        {
        }

        [ConfigurationProperty("DeviceDatabase")]
        public DeviceDataElementCollection DeviceDatabaseElement
        {
            get
            {
                // Reads the element named in the attribute above as a DeviceDataElementCollection.
                return (DeviceDataElementCollection)this["DeviceDatabase"];
            }
            set
            {
                this["DeviceDatabase"] = value;
            }
        }
    }
}
