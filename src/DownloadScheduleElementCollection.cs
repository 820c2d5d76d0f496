/*
 * Keyed collection of DownloadSchedule elements, using each schedule's ID as its key.
 * DownloadDatabase stores it under "schedules" and copies it into the DownloadDatabase section
 * when saving. Add, Remove and the index setter wrap the protected base methods.
 */
using System;
using System.Configuration;

namespace BranoRa
{
    [ConfigurationCollection(typeof(DownloadSchedule))]
    public class DownloadScheduleElementCollection : ConfigurationElementCollection
    {
        public DownloadScheduleElementCollection()
        {
        }

        protected override ConfigurationElement CreateNewElement()
        {
            DownloadSchedule device_port = new DownloadSchedule();
            // Elements created here start with ID 1.
            device_port.ID = 1;
            return device_port;
        }

        protected override ConfigurationElement CreateNewElement(string elementName)
        {
            DownloadSchedule schedule = new DownloadSchedule();
            // The element name must be a decimal number, which becomes the ID; Convert.ToInt32
            // throws for other text.
            schedule.ID = Convert.ToInt32(elementName);
            return schedule;
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // Keys are the IDs, so Remove(schedule) and Remove(string) find entries by ID.
            return ((DownloadSchedule)element).ID;
        }

        public DownloadSchedule this[int index]
        {
            get
            {
                return (DownloadSchedule)BaseGet(index);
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

        public void Add(DownloadSchedule schedule)
        {
            BaseAdd(schedule);
        }

        protected override void BaseAdd(ConfigurationElement element)
        {
            // Every add goes through throwIfExists false, so adding an element whose key is
            // already present raises no exception.
            BaseAdd(element, false);
        }

        public void Remove(DownloadSchedule schedule)
        {
            // Removes only when this element is in the collection, and then removes it by its ID
            // key.
            if (BaseIndexOf(schedule) >= 0) BaseRemove(schedule.ID);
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
