/*
 * Keyed collection of PortConfigurationElement entries that hold a schedule's port numbers, using
 * each port number as its key. Add, Remove and the index setter wrap the protected base methods.
 */
using System;
using System.Configuration;

namespace BranoRa
{
    [ConfigurationCollection(typeof(PortConfigurationElement))]
    public class PortCollection : ConfigurationElementCollection
    {
        public PortCollection()
        {
        }

        protected override ConfigurationElement CreateNewElement()
        {
            PortConfigurationElement device_port = new PortConfigurationElement();
            // Elements created here start at port 0.
            device_port.Port = 0;
            return device_port;
        }

        protected override ConfigurationElement CreateNewElement(string elementName)
        {
            PortConfigurationElement device_port = new PortConfigurationElement();
            // The element name must be a decimal number, which becomes the port; Convert.ToInt32
            // throws for other text.
            device_port.Port = Convert.ToInt32(elementName);
            return device_port;
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // The port number is the key, so two entries with the same number share one key.
            return ((PortConfigurationElement)element).Port;
        }

        public PortConfigurationElement this[int index]
        {
            get
            {
                return (PortConfigurationElement)BaseGet(index);
            }
            set
            {
                // Replaces the element at index in place: the old entry is removed and value is
                // inserted at the same position.
                if (BaseGet(index) != null)
                {
                    BaseRemoveAt(index);
                }
                BaseAdd(index, value);
            }
        }

        public void Add(PortConfigurationElement port)
        {
            BaseAdd(port);
        }

        protected override void BaseAdd(ConfigurationElement element)
        {
            // Every add goes through throwIfExists false, so adding a port number already present
            // raises no exception.
            BaseAdd(element, false);
        }

        public void Remove(PortConfigurationElement port)
        {
            // Removes only when this element is in the collection, and then removes it by its port
            // number.
            if (BaseIndexOf(port) >= 0) BaseRemove(port.Port);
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
