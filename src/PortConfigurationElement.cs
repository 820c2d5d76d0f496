/*
 * Holds one port number as a configuration attribute, read and written under a lock on the
 * element. The int constructor lets DownloadSchedule.Clone build an element in one step.
 */
using System.Configuration;

namespace BranoRa
{
    public class PortConfigurationElement : ConfigurationElement
    {
        [ConfigurationProperty("Port", IsRequired = true)]
        public int Port
        {
            get { lock (this) { return (int)(base["Port"]); } }
            set { lock (this) { base["Port"] = value; } }
        }

        public PortConfigurationElement()
        {
        }

        public PortConfigurationElement(int port)
        {
            this.Port = port;
        }
        
    }
}
