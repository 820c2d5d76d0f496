using System.Configuration;

namespace BranoRa
{
    /// <summary>
    /// This represents the configuration of the database of auto download schedules, which is stored in the project
    /// directory, typically in ..\Documents and Settings\username\Local Settings\Application Data\BranoRa\BranoRa_Reader.exe
    /// </summary>
    public class DownloadDatabaseConfigurationSection : ConfigurationSection
    {
        public DownloadDatabaseConfigurationSection()
        {
        }

        /// <summary>
        /// The property name must match the XML element name used in the per-user file.
        /// </summary>
        [ConfigurationProperty("DownloadDatabase")]
        public  DownloadScheduleElementCollection DownloadDatabaseElement
        {
            get { return ((DownloadScheduleElementCollection)(base["DownloadDatabase"])); }
            set { base["DownloadDatabase"] = value; }
        }
    }
}
