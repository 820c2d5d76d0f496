/*
 * Describes one automatic download schedule as a configuration element, so
 * DownloadScheduleElementCollection can write it to the _ddb file and read it back. Each property
 * reads or writes the base indexer under a lock on the element. Clone builds a detached copy whose
 * ports are new elements.
 */
using System;
using System.Configuration;

namespace BranoRa
{
    public class DownloadSchedule : ConfigurationElement, System.ICloneable
    {
        public enum NewFileFrequencyEnum
        {
            DAILY,
            MONTHLY,
            SEMI_ANNUALLY,
            ANNUALLY
        }

        /// <summary>
        /// This is the key in DownloadScheduleElementCollection. DownloadDatabase.Add assigns it,
        /// and loading derives the next free ID from the largest stored one.
        /// </summary>
        [ConfigurationProperty("ID", IsRequired = true)]
        public int ID
        {
            get { lock (this) { return (int)(base["ID"]); } }
            set { lock (this) { base["ID"] = value; } }
        }


        /// <summary>
        /// Compared with the device ID that DownloadDatabase.DeviceRemoving receives, so a removed
        /// device's schedules can be dropped. It is stored under the attribute name DeviceID.
        /// </summary>
        [ConfigurationProperty("DeviceID", IsRequired = true)]
        public int DeviceDataID
        {
            get { lock (this) { return (int)(base["DeviceID"]); } }
            set { lock (this) { base["DeviceID"] = value; } }
        }

        [ConfigurationProperty("FilenameBase", IsRequired = true)]
        public string FilenameBase
        {
            get { lock (this) { return (string)(base["FilenameBase"]); } }
            set { lock (this) { base["FilenameBase"] = value; } }
        }
        
        [ConfigurationProperty("NewFileFrequency", IsRequired = true)]
        public NewFileFrequencyEnum NewFileFrequency
        {
            get { lock (this) { return (NewFileFrequencyEnum)(base["NewFileFrequency"]); } }
            set { lock (this) { base["NewFileFrequency"] = value; } }
        }

        [ConfigurationProperty("Ports", IsRequired = true)]
        public PortCollection Ports
        {
            get { lock (this) { return (PortCollection)(base["Ports"]); } }
            set { lock (this) { base["Ports"] = value; } }
        }

        public object Clone()
        {
            // Scalar values are copied directly. Each port is re-created from its number rather
            // than shared, so editing the copy's ports leaves the original's collection untouched.
            // A null Ports skips the port copy.
            DownloadSchedule copy = new DownloadSchedule();
            copy.ID = ID;
            copy.DeviceDataID = DeviceDataID;
            copy.FilenameBase = FilenameBase;
            copy.NewFileFrequency = NewFileFrequency;
            PortCollection ports = Ports;
            if (ports != null)
            {
                for (int i = 0; i < ports.Count; i++) copy.Ports.Add(new PortConfigurationElement(ports[i].Port));
            }
            return copy;
        }

        public DownloadSchedule DeepCopy()
        {
            // Typed wrapper around Clone.
            return (DownloadSchedule)Clone();
        }
    }
}
