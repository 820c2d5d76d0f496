/*
 * Keeps one process-wide list of DeviceLink objects behind a lazily created singleton and finds
 * links by device record ID or by live port. Get, Add, Remove and the removal handler take a Mutex
 * around their list access. When a second link reaches a device that is already listed, the
 * existing link takes over its stream and no duplicate entry is stored. Links leave the list
 * through Remove, which DeviceLink calls when it sees a different device on its port, or when
 * DeviceDatabase raises DeviceRemoved, and each removal closes the link.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace BranoRa
{
    public class DeviceLinkDatabase
    {
        // Singleton class support
        private static object syncRoot = new Object();
        private static volatile DeviceLinkDatabase instance;
        /// <summary>
        /// Subscribing here ties link cleanup to removals from DeviceDatabase.
        /// </summary>
        private DeviceLinkDatabase()
        {
            _mutex = new System.Threading.Mutex();
            _links = new List<DeviceLink>();

            DeviceDatabase.Instance.DeviceRemoved += new DeviceDatabase.DeviceRemovedEventHandler(Instance_DeviceRemoved);
        }

        /// <summary>
        /// Finds the link through Get, which takes and releases the mutex, then takes it again to
        /// drop and close the link; CloseDevice waits for any running operation on that link while
        /// the mutex is held.
        /// </summary>
        void Instance_DeviceRemoved(DeviceDatabase sender, int device_data_id)
        {
            DeviceLinkHandle device_link_handle = Get(device_data_id);
            if (device_link_handle != null)
            {
                DeviceLink device_link = device_link_handle.DeviceLink;

                _mutex.WaitOne();
                try
                {
                    // By reference: DeviceLink is a ConfigurationElement, whose Equals takes any
                    // two links as equal, so List.Remove would drop the first link in the list.
                    DeviceLinks.RemoveAll(link => link == device_link);
                    device_link.CloseDevice();
                }
                finally
                {
                    _mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Double-checked locking: the volatile field makes the unlocked first test safe to read,
        /// and the second test inside the lock stops two threads from both creating an instance.
        /// </summary>
        public static void Instantiate()
        {
            if (instance == null)
            {
                lock (syncRoot)
                {
                    if (instance == null)
                    {
                        instance = new DeviceLinkDatabase();
                    }
                }
            }
        }

        public static bool IsInitialized
        {
            get
            {
                return instance != null;
            }
        }

        public static DeviceLinkDatabase Instance
        {
            get
            {
                Instantiate();
                return instance;
            }
        }

        private int _next_id;
        private Mutex _mutex;
        private List<DeviceLink> _links;

        /// <summary>
        /// Returns a new handle for the first link whose DeviceData has the given ID, or null.
        /// Negative IDs return null without locking. Every exit releases the mutex once: on a
        /// match, on an exception, or after the loop.
        /// </summary>
        public DeviceLinkHandle Get(int device_data_id)
        {
            if (device_data_id < 0)
                return null;

            _mutex.WaitOne();
            try
            {
                for (int i = 0; i < DeviceLinks.Count; i++)
                {
                    DeviceLink device_link = DeviceLinks[i];
                    // A link with null DeviceData throws here; the catch releases the mutex and
                    // rethrows.
                    if (device_link.DeviceData.ID == device_data_id)
                    {
                        _mutex.ReleaseMutex();
                        return device_link.GetHandle();
                    }
                }
            }
            catch (Exception)
            {
                _mutex.ReleaseMutex();
                throw;
            }

            _mutex.ReleaseMutex();
            return null;
        }

        // Return a handle to a device using the port handle.
        public DeviceLinkHandle Get(DevicePort device_port)
        {
            _mutex.WaitOne();
            try
            {
                for (int i = 0; i < DeviceLinks.Count; i++)
                {
                    DeviceLink device_link = DeviceLinks[i];
                    // Compares with each link's live DevicePort, which is null for a link with no
                    // open device.
                    if (device_link.DevicePort == device_port)
                    {
                        _mutex.ReleaseMutex();
                        return device_link.GetHandle();
                    }
                }
            }
            catch (Exception)
            {
                _mutex.ReleaseMutex();
                throw;
            }

            _mutex.ReleaseMutex();
            return null;
        }

        // Add an existing device link.  If the device is already linked,
        // the existing link takes over the new link's connection.
        public void Add(DeviceLink device_link)
        {
            string device_name = "";

            // See if we already have a link with this device, but on a different port.
            DeviceLinkHandle existing_link = Get(device_link.DeviceData.ID);

            // The existing link absorbs the new link's stream and the new link is not listed; only
            // the DeviceData record is pointed at the new port.
            if (existing_link != null)
            {
                DeviceLink existing_device_link = existing_link.DeviceLink;
                // Read before merging, so the log shows the port the link used before.
                string existing_port = existing_device_link.DevicePort.Address;
                existing_device_link.MergeLinks(device_link);

                DeviceData device_data = DeviceDatabase.Instance.Get(device_link.DeviceData.ID);
                if (device_data != null)
                {
                    device_data.DevicePort = device_link.DevicePort;
                    if (device_data.Name != null)
                        device_name = device_data.Name;
                    Debug.log("Modifying link to device " + device_name + " serial number " + device_data.SerialNumber + " from port " + existing_port + " to " + device_link.DevicePort.Address);
                }
            }
            else
            {
                // Only this branch changes the list, and it does so under the mutex.
                _mutex.WaitOne();
                try
                {
                    DeviceLinks.Add(device_link);
                }
                finally
                {
                    _mutex.ReleaseMutex();
                }

                DeviceData device_data = DeviceDatabase.Instance.Get(device_link.DeviceData.ID);
                if (device_data != null)
                {
                    device_data.DevicePort = device_link.DevicePort;
                    if (device_data.Name != null)
                        device_name = device_data.Name;
                    Debug.log("Adding link to device " + device_name + " serial number " + device_data.SerialNumber + " from port " + device_link.DevicePort.Address);
                }
            }
        }

        // Remove a device link starting with the device database
        public void Remove(DeviceData device_data)
        {
            // Closes and drops every listed link whose DeviceData matches, holding the mutex
            // throughout; errors from closing or removing are ignored so the rest of the list is
            // still checked.
            _mutex.WaitOne();
            try
            {
                for (int i = 0; i < DeviceLinks.Count; i++)
                    if (DeviceLinks[i].DeviceData == device_data)
                    {
                        string device_name = "";
                        if (device_data.Name != null)
                            device_name = device_data.Name;

                        DevicePort device_port = DeviceLinks[i].DevicePort;
                        // Closed links report a null port, which is logged as (null).
                        string device_port_address = "(null)";
                        if (device_port != null)
                            device_port_address = device_port.Address;

                        Debug.log("Removing link to device " + device_name + " serial number " + device_data.SerialNumber + " from port " + device_port_address);

                        try
                        {
                            DeviceLinks[i].CloseDevice();
                        }
                        catch
                        {
                        }

                        try
                        {
                            // Decrementing i keeps the loop on the element that moved into slot i:
                            // with matches at 0 and 1, the second one is checked at index 0 on the
                            // next pass.
                            DeviceLinks.RemoveAt(i--);
                        }
                        catch
                        {
                        }
                    }

                // No longer have a connection with this device, no more
                // reason to keep it in the database.
                if (device_data.Name == null)
                    DeviceDatabase.Instance.Remove(device_data.ID);
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns the internal list itself, not a copy, so changes made through it change the
        /// database.
        /// </summary>
        public List<DeviceLink> DeviceLinks
        {
            get
            {
                return _links;
            }
        }
    }
}
