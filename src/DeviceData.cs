/*
 * Holds one device's saved settings as a configuration element. Its property setters save the
 * device database at once, but only when this object is the instance the database holds for its
 * ID. It also owns a debug form, created on demand on its own thread, which runs the form's
 * message loop. Creating it, closing it and handling the shutdown callback that closes it are all
 * coordinated through _sync.
 */
using System;
using System.IO;
using System.Configuration;
using System.Windows.Forms;

namespace BranoRa
{
    public class DeviceData : ConfigurationElement
    {
        /// <summary>
        /// True while the id/info constructor fills in properties, so those setters do not write
        /// the configuration.
        /// </summary>
        private bool _no_save;

        /* A form to handle all the transactions. */
        private DeviceComDebugForm _debug_form;

        /* A thread to run the form. */
        System.Threading.Thread _debug_form_thread;

        /* Mutex to sync the form. */
        object _sync;

        /* Shutdown callback. */
        private BranoRaExit.ShutdownCallbackDelegate _shutdown_callback;

        public void KillDebugForm()
        {
            // Registered as the shutdown callback. It closes the form, drops the references so the
            // next DebugForm access creates a new one, and unregisters the callback. Cleanup
            // re-enters _sync, which Monitor allows on the same thread.
            lock (_sync)
            {
                if (_debug_form == null)
                    return;

                _debug_form.CloseForm();
                _debug_form = null;
                _debug_form_thread = null;
                Cleanup();
            }
        }

        private void DebugFormThread()
        {
            lock (_sync)
            {
                // The form is assigned and the callback registered before the pulse, so the
                // waiting creator sees a non-null form.
                DebugForm = new DeviceComDebugForm();
                _shutdown_callback = new BranoRaExit.ShutdownCallbackDelegate(KillDebugForm);
                BranoRaExit.AddCallback(_shutdown_callback);
                System.Threading.Monitor.Pulse(_sync);
            }

            // Runs outside the lock so the message loop does not hold _sync. The getter here finds
            // the form already set and does not start another thread.
            Application.Run(DebugForm);
        }

        private void CreateDebugForm()
        {
            /* Don't create debug forms if we're shutting down. */
            if (BranoRaExit.ShuttingDown)
                return;

            lock (_sync)
            {
                if (_debug_form != null)
                    return;

                // The new thread cannot enter _sync until the Wait below releases it, so its pulse
                // always comes after this thread is waiting.
                _debug_form_thread = new System.Threading.Thread(DebugFormThread);
                _debug_form_thread.Name = "Debug Form Thread";
                _debug_form_thread.Start();

                System.Threading.Monitor.Wait(_sync);
            }
        }

        private void Cleanup()
        {
            lock (_sync)
            {
                // A second call finds the field null and does nothing.
                if (_shutdown_callback != null)
                {
                    BranoRaExit.RemoveCallback(_shutdown_callback);
                    _shutdown_callback = null;
                }
            }
        }


        public DeviceComDebugForm DebugForm
        {
            get
            {
                // Reading the property creates the form if needed; during shutdown it returns null
                // when no form exists yet.
                CreateDebugForm();
                return _debug_form;
            }
            private set
            {
                _debug_form = value;
            }
        }

        public void AppendAllDebugText(String filename)
        {
            // Writes a header with the device name, then has the form append its own text to the
            // same file.
            File.AppendAllText(filename, Environment.NewLine + "DEVICE: " + Name + Environment.NewLine);
            DebugForm.AppendAllText(filename);
        }


        delegate void SetDebugFormVisibleDelegate(bool value);


        private void SetDebugFormVisible(bool value)
        {
            // BeginInvoke queues the change on the form's thread and returns at once, so the form
            // may not show the change yet when this returns.
            if (DebugForm.InvokeRequired)
            {
                SetDebugFormVisibleDelegate d = new SetDebugFormVisibleDelegate(SetDebugFormVisible);
                DebugForm.BeginInvoke(d, new object[] { value });
            }
            else
            {
                DebugForm.FormVisible = value;
                if (value)
                {
                    // Showing also activates the form, restores it from minimized and brings it to
                    // the front.
                    DebugForm.Activate();
                    if (DebugForm.WindowState == FormWindowState.Minimized)
                        DebugForm.WindowState = FormWindowState.Normal;
                    DebugForm.BringToFront();
                }
            }
        }

        public bool DebugFormVisible
        {
            get
            {
                return DebugForm.FormVisible;
            }
            set
            {
                SetDebugFormVisible(value);
            }
        }

        private void SaveIfNeeded()
        {
            /* No save flag. */
            if (_no_save)
                return;

            /* Device database is not initalized. */
            if (!DeviceDatabase.IsInitialized)
                return;

            /* If the configuration section is getting updated in device database, */
            /* We want to make sure we use that version to write and not just the */
            /* object itself.  This makes the version in the DeviceDatabase always */
            /* the same as the file version. */

            /* Validate this object is the current element in the configration. */
            if (DeviceDatabase.Instance.Get(ID) == this)
            {
                DeviceDatabase.Instance.SaveConfiguration();
            }

            /* Don't do anything if it's not. */
        }

        [ConfigurationProperty("ID", IsRequired = true)]
        public int ID
        {
            get
            {
                return (int)this["ID"];
            }
            set
            {
                this["ID"] = value;
                SaveIfNeeded();
            }
        }

        [ConfigurationProperty("Name", IsRequired = true)]
        public String Name
        {
            get
            {
                return (String)this["Name"];
            }
            set
            {
                // auto_name is set only when the name changes from null to non-null; after saving,
                // DeviceDatabase.Instance.NameDevice is called with this object.
                bool auto_name = false;

                if (Name == null && value != null)
                    auto_name = true;

                this["Name"] = value;
                SaveIfNeeded();

                if (auto_name)
                    DeviceDatabase.Instance.NameDevice(this);
            }
        }

        [ConfigurationProperty("Type", IsRequired = true)]
        public DeviceType Type
        {
            get
            {
                return (DeviceType)this["Type"];
            }
            set
            {
                this["Type"] = value;
                SaveIfNeeded();
            }
        }

        [ConfigurationProperty("SerialNumber", IsRequired = true)]
        public String SerialNumber
        {
            get
            {
                return (String)this["SerialNumber"];
            }
            set
            {
                this["SerialNumber"] = value;
                SaveIfNeeded();
            }
        }

        [ConfigurationProperty("FirmwareVersion", IsRequired = false)]
        public String FirmwareVersion
        {
            get
            {
                return (String)this["FirmwareVersion"];
            }
            set
            {
                this["FirmwareVersion"] = value;
                SaveIfNeeded();
            }
        }

        [ConfigurationProperty("DevicePort", IsRequired = false)]
        public DevicePort DevicePort
        {
            get
            {
                return (DevicePort)this["DevicePort"];
            }
            set
            {
                this["DevicePort"] = value;
                SaveIfNeeded();
            }
        }

        public DeviceData()
        {
            _no_save = false;
            _debug_form_thread = null;
            _debug_form = null;
            _sync = new Object();
            _shutdown_callback = null;
        }

        public DeviceData(int id, DeviceInfo device_info)
        {
            _no_save = true;
            // These setters run with _no_save true, so nothing is saved, and setting the name to
            // null does not call NameDevice.
            ID = id;
            Name = null;
            /* Default this.  Gets overwritten when we update it. */
            Type = device_info.DeviceType;
            SerialNumber = device_info.SerialNumber;
            FirmwareVersion = device_info.FirmwareVersion;
            DevicePort = null;
            _no_save = false;
            _debug_form_thread = null;
            _debug_form = null;
            _sync = new Object();
            _shutdown_callback = null;
        }
    }
}
