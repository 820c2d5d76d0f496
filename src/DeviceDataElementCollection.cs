/*
 * Holds the configured DeviceData entries as a configuration collection keyed by each entry's
 * integer ID, so lookups, removal and duplicate handling all go through that ID. The device
 * database keeps one of these as its device list and copies its entries into the saved section.
 */
using System;
using System.Configuration;

namespace BranoRa
{
    public class DeviceDataElementCollection : ConfigurationElementCollection
    {
        public DeviceDataElementCollection()
            : base()
        {
        }

        protected override ConfigurationElement CreateNewElement()
        {
            DeviceData device = new DeviceData();
            // An element made without a name starts with ID 1 until something assigns it.
            device.ID = 1;
            return device;
        }

        protected override ConfigurationElement CreateNewElement(string elementName)
        {
            DeviceData device = new DeviceData();
            // The element name is parsed as the ID, so a non-numeric name makes Convert.ToInt32
            // throw a FormatException.
            device.ID = Convert.ToInt32(elementName);
            return device;
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((DeviceData)element).ID;
        }

        public new DeviceData this[int index]
        {
            get { return (DeviceData)BaseGet(index); }
            set
            {
                // An occupied index is emptied first, so the new entry takes that slot instead of
                // pushing the old one along.
                if (BaseGet(index) != null)
                {
                    BaseRemoveAt(index);
                }
                BaseAdd(index, value);
            }
        }
        public void Add(DeviceData device)
        {
            BaseAdd(device);
        }
        protected override void BaseAdd(ConfigurationElement element)
        {
            // Passing false means adding an element whose ID is already present does not throw.
            BaseAdd(element, false);
        }
        public void Remove(DeviceData device)
        {
            // Removal is by key, which is the ID; a device not found by BaseIndexOf is ignored.
            if (BaseIndexOf(device) >= 0)
                this.BaseRemove(device.ID);
        }
        public void RemoveAt(int index)
        {
            BaseRemoveAt(index);
        }
        public void Remove(string name)
        {
            // The keys are the numbers themselves, so the text is read as one.
            BaseRemove(Convert.ToInt32(name));
        }
        public void Clear()
        {
            BaseClear();
        }
    }
}
