using System.Collections.Generic;
using System.Configuration;

namespace BranoRa
{
    /// <summary>
    /// The port ranges to scan, in order. A range is keyed by its connection and both addresses, so
    /// the same range can't be listed twice. Elements read from the file are plain DevicePortRange;
    /// DevicePortRangesToScanDatabase turns them into their own types.
    /// </summary>
    [ConfigurationCollection(typeof(DevicePortRange))]
    public class DevicePortRangesToScanElementCollection : ConfigurationElementCollection
    {
        public DevicePortRangesToScanElementCollection()
        {
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new DevicePortRange();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            DevicePortRange range = (DevicePortRange)element;
            return range.Connection + ":" + range.StartAddress + ":" + range.EndAddress;
        }

        /// <summary>
        /// Setting an index replaces the element at that position. The elements after it are
        /// appended again behind the new one, because a collection read from a file refuses an
        /// insert at an index.
        /// </summary>
        public DevicePortRange this[int index]
        {
            get { return (DevicePortRange)BaseGet(index); }
            set
            {
                List<ConfigurationElement> after = new List<ConfigurationElement>();
                while (Count > index)
                {
                    if (Count > index + 1)
                        after.Insert(0, BaseGet(Count - 1));
                    BaseRemoveAt(Count - 1);
                }
                BaseAdd(value);
                foreach (ConfigurationElement element in after)
                    BaseAdd(element);
            }
        }

        public void Add(DevicePortRange range)
        {
            BaseAdd(range);
        }

        public void RemoveAt(int index)
        {
            BaseRemoveAt(index);
        }

        public void Clear()
        {
            BaseClear();
        }
    }
}
