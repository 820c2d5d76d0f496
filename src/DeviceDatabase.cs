/*
 * Keeps the process-wide list of known devices. It loads the list from the per-user configuration
 * file on first use and writes the whole list back after each add or remove. A single instance is
 * built under a lock, a Mutex guards reads and changes of the list, and events report additions,
 * naming and removals. If loading fails, a backup copy of the file is attempted, an error message
 * is queued, and an empty database is created and saved. When the current file has no device
 * section, the file from the nearest older version folder is copied in and read instead.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Security.Permissions;
using System.Windows.Forms;
using System.IO;
using System.Threading;

namespace BranoRa
{
    public class DeviceDatabase : ConfigurationElement
    {
        /// <summary>
        /// Volatile so the unlocked null check in Instantiate sees an instance fully published by
        /// another thread.
        /// </summary>
        private static volatile DeviceDatabase instance;
        private static object syncRoot = new Object();

        public delegate void DeviceRemovingEventHandler(DeviceDatabase sender, int device_data_id);
        public event DeviceRemovedEventHandler DeviceRemoving;
        public delegate void DeviceRemovedEventHandler(DeviceDatabase sender, int device_data_id);
        public event DeviceRemovedEventHandler DeviceRemoved;

        public delegate void DeviceAddedEventHandler(DeviceDatabase sender, int device_data_id);
        public event DeviceAddedEventHandler DeviceAdded;

        public delegate void DeviceNamedEventHandler(DeviceDatabase sender, int device_data_id);
        public event DeviceNamedEventHandler DeviceNamed;

        /// <summary>
        /// The ID the next added device gets; it only grows while the process runs and is
        /// recomputed from the highest stored ID on load.
        /// </summary>
        int _next_id;
        /// <summary>
        /// A Mutex is re-entrant for its owning thread, so DeviceRemoving handlers, which run while
        /// it is held, can still call Get on the same thread.
        /// </summary>
        Mutex _mutex;

        private DeviceDatabase()
        {
            DeviceRemoving = null;
            DeviceRemoved = null;
            DeviceAdded = null;
            DeviceNamed = null;
            // GetRoamingConfiguration overwrites this with the highest loaded ID plus one.
            NextID = 1;
            _mutex = new Mutex();
        }
        public static void Instantiate()
        {
            // Double-checked locking: the outer test skips the lock once the instance exists, and
            // the inner test stops a thread that waited on the lock from loading a second time.
            if (instance == null)
            {
                lock (syncRoot)
                {
                    if (instance == null)
                    {
                        // GetConfiguration sets instance itself on success and leaves it null on
                        // any failure it catches, which is what IsInitialized reports next.
                        GetConfiguration();

                        if (!IsInitialized)
                        {
                            // Null means no backup was written, and the message then omits the
                            // backup line.
                            string backup_filename = BackupConfiguration();
                            string error_string = "Device config file corrupt.  Ignoring.";
                            if (backup_filename != null) error_string += "\nBackup of config file saved to " + backup_filename;
                            MessageQueue.AddMessage(new Message(null, error_string, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand));
                            // A fresh empty database replaces the unreadable one and is saved at
                            // once, so the file is rewritten with an empty list.
                            if (instance == null) instance = new DeviceDatabase();
                            instance.SaveConfiguration();
                        }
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
        public static DeviceDatabase Instance
        {
            get
            {
                // Every read of Instance runs Instantiate, so the first caller on any thread
                // triggers the file load.
                Instantiate();
                return instance;
            }
        }

        /// <summary>
        /// Rejects a device whose name matches an existing one, or whose type is compatible and
        /// whose serial number is equal; otherwise it assigns the next ID, appends and saves. A
        /// duplicate exception leaves through the finally, which releases the mutex, and no ID is
        /// consumed.
        /// </summary>
        private int Add(DeviceData device)
        {
            _mutex.WaitOne();
            try
            {
                for (int i = 0; i < Devices.Count; i++)
                {
                    if (Devices[i].Name == device.Name ||
                        (DeviceTypeCompatible.Test(Devices[i].Type, device.Type)
                        && Devices[i].SerialNumber == device.SerialNumber))
                        throw new Exception("Cannot add this device because it already exists in the database.");
                }

                device.ID = NextID;
                NextID++;
                Devices.Add(device);
                SaveConfiguration();
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
            // The event fires after the mutex is released, so handlers on other threads can take
            // it without waiting on this call.
            if (DeviceAdded != null) DeviceAdded(this, device.ID);
            return device.ID;
        }
        /// <summary>
        /// Unlike the private overload, only a compatible type plus an equal serial number counts
        /// as a duplicate, and names are not compared. The new entry starts with ID -1 and gets its
        /// real ID only after the check passes.
        /// </summary>
        public DeviceData Add(DeviceInfo device_info, DevicePort device_port)
        {
            _mutex.WaitOne();
            DeviceData ret = null;
            try
            {
                ret = new DeviceData(-1, device_info);
                for (int i = 0; i < Devices.Count; i++)
                {
                    if (DeviceTypeCompatible.Test(Devices[i].Type, device_info.DeviceType)
                        && Devices[i].SerialNumber == device_info.SerialNumber)
                        throw new Exception("Cannot add this device because it already exists in the database.");
                }

                ret.ID = NextID;
                ret.DevicePort = device_port;
                NextID++;
                Devices.Add(ret);
                SaveConfiguration();
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
            if (DeviceAdded != null) DeviceAdded(this, ret.ID);
            return ret;
        }
        /// <summary>
        /// Linear search by ID under the mutex. Returning from inside try still runs the finally,
        /// so the mutex is released on every path. Returns null when no entry matches.
        /// </summary>
        public DeviceData Get(int device_data_id)
        {
            _mutex.WaitOne();

            try
            {
                for (int i = 0; i < Devices.Count; i++)
                {
                    DeviceData device = Devices[i];
                    if (device.ID == device_data_id)
                        return device;
                }
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
            return null;
        }
        /// <summary>
        /// Returns the first entry whose name equals the argument by ordinal, case-sensitive string
        /// equality, or null if there is none.
        /// </summary>
        public DeviceData GetByDeviceName(string device_name)
        {
            _mutex.WaitOne();

            try
            {
                for (int i = 0; i < Devices.Count; i++)
                {
                    DeviceData device = Devices[i];
                    if (device.Name == device_name)
                        return device;
                }
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
            return null;
        }
        /// <summary>
        /// Matches on a compatible type and an equal serial number. With update_info true, the
        /// stored type and firmware version are overwritten with the reported values in memory
        /// only; nothing here saves them.
        /// </summary>
        public DeviceData Get(DeviceInfo device_info, bool update_info = false)
        {
            _mutex.WaitOne();

            try
            {
                for (int i = 0; i < Devices.Count; i++)
                {
                    DeviceData device = Devices[i];
                    if (DeviceTypeCompatible.Test(device.Type, device_info.DeviceType) && device.SerialNumber == device_info.SerialNumber)
                    {
                        if (update_info)
                        {
                            if (device.Type != device_info.DeviceType) device.Type = device_info.DeviceType;
                            if (device.FirmwareVersion != device_info.FirmwareVersion) device.FirmwareVersion = device_info.FirmwareVersion;
                        }
                        return device;
                    }
                }
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
            return null;
        }
        public void NameDevice(DeviceData device_data)
        {
            // Only checks that a name is set and notifies subscribers; the entry itself is neither
            // changed nor saved here.
            if (device_data.Name == null || device_data.Name.Length == 0) throw new Exception("Cannot promote unnamed device into named list");
            if (DeviceNamed != null) DeviceNamed(this, device_data.ID);
        }

        /// <summary>
        /// Bound to the required "devices" element; the private setter is used by
        /// GetRoamingConfiguration to adopt a loaded section's collection.
        /// </summary>
        [ConfigurationProperty("devices", IsRequired = true)]
        public DeviceDataElementCollection Devices
        {
            get
            {
                return (DeviceDataElementCollection)this["devices"];
            }
            private set
            {
                _mutex.WaitOne();
                try
                {
                    this["devices"] = value;
                }
                finally
                {
                    _mutex.ReleaseMutex();
                }
            }
        }
        /// <summary>
        /// Plain field access without the mutex; Add reads and increments it while holding the
        /// mutex.
        /// </summary>
        public int NextID
        { 
            get { return _next_id; }
            set { _next_id = value; }
        }

        /// <summary>
        /// DeviceRemoving fires while the entry is still present, inside the mutex. The debug form
        /// is closed, the entry removed and saved, then DeviceRemoved fires outside the mutex, as
        /// DeviceAdded does: its handlers close the device's link, which waits for a download that
        /// may itself ask the database for the device's name. An unknown ID does nothing.
        /// </summary>
        public void Remove(int device_data_id)
        {
            bool removed = false;
            _mutex.WaitOne();
            try
            {
                for (int i = 0; i < Devices.Count; i++)
                {
                    DeviceData device = Devices[i];
                    if (device.ID == device_data_id)
                    {
                        if (DeviceRemoving != null) DeviceRemoving(this, device_data_id);
                        device.KillDebugForm();
                        // The loop breaks after the first match, so only one entry with this ID is
                        // removed.
                        Devices.RemoveAt(i);
                        SaveConfiguration();
                        removed = true;
                        break;
                    }
                }
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
            if (removed && DeviceRemoved != null) DeviceRemoved(this, device_data_id);
        }

        /// <summary>
        /// Goes through Get, so it takes the mutex. Returns an empty string for an unknown ID or an
        /// unnamed entry.
        /// </summary>
        public string DeviceName(int device_data_id)
        {
            DeviceData device_data = Get(device_data_id);
            if (device_data == null || device_data.Name == null)
                return "";
            return device_data.Name;
        }
        /// <summary>
        /// Builds a curve label from the device name, the port shown one-based, and the channel
        /// type's name: device "A", port 2 and channel type name "T" give "A Sensor 3 T". channel
        /// must be a valid index into sensor_info.Channels. The lock on this is separate from the
        /// mutex, which DeviceName still takes inside.
        /// </summary>
        public string CurveName(int device_data_id, DeviceSensorInfo sensor_info, int port, int channel)
        {
            lock (this)
            {
                  string channel_name = DeviceChannelTypeConvert.Name(sensor_info.Channels[channel].ChannelType);
                string device_name = DeviceName(device_data_id);
                return device_name + " Sensor " + (port + 1).ToString() + " " + channel_name;
            }
        }
        /////////////////////////
        // Persistent settings //
        /////////////////////////
        private static string BackupConfiguration()
        {
            return BackupRoamingConfiguration();
        }

        private static void GetConfiguration()
        {
            // READ CONFIG FILE OVER HARD CODED ONES
            GetRoamingConfiguration();
        }
        
        /// <summary>
        /// Called after every list change; errors are logged inside and never reach the caller.
        /// </summary>
        public void SaveConfiguration()
        {
            SaveRoamingConfiguration();
        }

        /// <summary>
        /// Copies the config file to name.bak, or, if that exists, to the first free name from
        /// name0.bak to name99.bak. With name.bak and name0.bak taken, it writes name1.bak. Returns
        /// the path written, or null when all hundred names are taken or the copy throws, as it
        /// does for a missing config file.
        /// </summary>
        private static string BackupRoamingConfiguration()
        {
            string config_filename = GetRoamingConfigFilename();
            string backup_filename = config_filename + ".bak";
            try
            {
                if (File.Exists(backup_filename))
                {
                    for (int i = 0; i < 100; i++)
                    {
                        backup_filename = config_filename + i.ToString() + ".bak";
                        if (!File.Exists(backup_filename))
                        {
                            break;
                        }
                    }
                }
                // After the loop, a name that still exists means every numbered slot was taken.
                if (!File.Exists(backup_filename))
                    File.Copy(config_filename, backup_filename);
                else
                    return null;
            }
            catch
            {
                return null;
            }
            return backup_filename;
        }
        private static string GetRoamingConfigFilename()
        {
            // Only the path of the per-user local configuration file is used, not its contents.
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            return config.FilePath;
        }
        private static string GetPreviousRoamingConfigFilename(string fn, out Version thisVersion, out Version prevVersion)
        {
            string thisDir = Directory.GetParent(fn).FullName;
            thisVersion = new Version(Directory.GetParent(fn).Name);
            prevVersion = null;
            string prev = null;
            foreach(var vDir in Directory.GetParent(thisDir).GetDirectories())
            {
                if (vDir.FullName == thisDir)
                    continue;

                Version dirVersion;
                try
                {
                    dirVersion = new Version(vDir.Name);
                }
                catch
                {
                    // Sibling folders whose names do not parse as a version are skipped.
                    continue;
                }

                if (dirVersion >= thisVersion)
                    continue;

                if(prevVersion == null || prevVersion < dirVersion)
                {
                    prevVersion = dirVersion;
                    prev = vDir.FullName;
                }
            }

            if (prev == null)
                return null;

            // trick to convert 2018.5.4.1 to 2018.5.3.1
            string prevRoaming =System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Directory.GetParent(thisDir).FullName, prev), System.IO.Path.GetFileName(fn));
            // prev is already a full path, so Path.Combine returns it unchanged, and the result is
            // prev's folder plus the config file's name.
            return prevRoaming;
        }
        /// <summary>
        /// Loads the section and publishes a new instance. The loop reads the file at most twice:
        /// if the section is missing and an older version's file exists, that file is copied over
        /// this one once, and the loop reads again. Otherwise an empty section is added and saved.
        /// Any exception is logged and leaves instance null, which Instantiate treats as a corrupt
        /// file.
        /// </summary>
        private static void GetRoamingConfiguration()
        {
            // Cleared first, so an exception before publishing leaves IsInitialized false.
            instance = null;
            // Stays 1 for an empty or newly created section, so the first device added gets ID 1.
            int next_id = 1;
            string SECTIONNAME = "DeviceDatabase";
            string config_fn = GetRoamingConfigFilename();
            try
            {
                // To view mapped settings, use any of the overloaded
                // method signatures of the OpenMappedExeConfiguration method.   
                bool copied = false;
                while (config_fn != null)
                {
                    ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
                    fileMap.ExeConfigFilename = config_fn;
                    Configuration config = ConfigurationManager.OpenMappedExeConfiguration(
                      fileMap, ConfigurationUserLevel.None);

                    // Write the application configuration file name to
                    // the log.
                    Debug.log("Configuration file is: " + config.FilePath);

                    // Get the mapped configuration file.
                    DeviceDatabaseConfigurationSection dd =
                        (DeviceDatabaseConfigurationSection)config.GetSection(SECTIONNAME);

                    config.Save(ConfigurationSaveMode.Modified);
                    ConfigurationManager.RefreshSection(SECTIONNAME);

                    if (dd == null)
                    {
                        //use previous config file (if available) to start!
                        try
                        {
                            Version thisVersion;
                            Version prevVersion;

                            string prev = GetPreviousRoamingConfigFilename(config_fn, out thisVersion, out prevVersion);

                            // copied guards the second pass: if the copied file still lacks the
                            // section, control falls through and a new section is created.
                            if (prev != null && !copied)
                            {
                                // create path
                                string cfg_path = System.IO.Path.GetDirectoryName(config_fn);
                                if (!System.IO.Directory.Exists(cfg_path))
                                    System.IO.Directory.CreateDirectory(cfg_path);

                                // lets use the previous version for these defaults settings

                                // Replaces the file that the save above may have created, once.
                                System.IO.File.Copy(prev, config_fn, true);
                                copied = true;

                                // support update to older version
                                if (prevVersion.Major == 1 && prevVersion.MajorRevision == 0 && prevVersion.Minor == 0 && prevVersion.MinorRevision == 0)
                                    ConfigUpdate.ReplaceInFile(config_fn,
                                        "BranoRa.DeviceDatabaseConfigurationSection, " + "BranoRa_Reader, Version=2022.11.8.1, Culture=neutral, PublicKeyToken=cb0e10b7555c4b75",
                                        "BranoRa.DeviceDatabaseConfigurationSection, " + "BranoRa_Reader");

                                // Returns to the top of the loop to open the freshly copied file.
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            Debug.log("Unable to open backup config file.  Exception: " + ex.Message);
                            Debug.log(ex.StackTrace);
                            dd = null;
                        }
                        if (dd == null)
                        {
                            dd = new DeviceDatabaseConfigurationSection();
                            // A new section may be defined down to the local user level, and its
                            // type string names the class that reads it back.
                            dd.SectionInformation.AllowExeDefinition = ConfigurationAllowExeDefinition.MachineToLocalUser;
                            dd.SectionInformation.AllowOverride = true;
                            dd.SectionInformation.Type = "BranoRa.DeviceDatabaseConfigurationSection, " + "BranoRa_Reader";
                            config.Sections.Add(SECTIONNAME, dd);
                            config.Save(ConfigurationSaveMode.Modified);
                            ConfigurationManager.RefreshSection(SECTIONNAME);
                        }
                    }
                    else
                    {
                        // next_id becomes one above the highest stored ID: IDs 1, 4 and 2 give 5.
                        for (int i = 0; i < dd.DeviceDatabaseElement.Count; i++)
                            if (dd.DeviceDatabaseElement[i].ID >= next_id)
                                next_id = dd.DeviceDatabaseElement[i].ID + 1;
                    }
                    // Published before the cleanup below, which calls Remove on it.
                    DeviceDatabase new_inst = new DeviceDatabase();
                    new_inst.Devices = dd.DeviceDatabaseElement;
                    new_inst.NextID = next_id;
                    instance = new_inst;
                    // Entries with an empty name are dropped. Each Remove saves the file and
                    // raises the removal events.
                    for (int i = 0; i < instance.Devices.Count; i++)
                        if(instance.Devices[i].Name.Length == 0)
                        {
                            instance.Remove(instance.Devices[i].ID);
                            i--; // compensate for Remove()
                        }
                    // Ends the loop once a section has been adopted.
                    break;
                }
            }
            catch (ConfigurationErrorsException e)
            {
                // Both catch blocks only log, and the caller detects the failure through
                // IsInitialized.
                Debug.status("Unable to read device database config file");
                Debug.log("Exception error: " + e.Message);
                Debug.log(e.StackTrace);
            }
            catch (Exception e)
            {
                Debug.status("Unable to read device database config file");
                Debug.log("Exception error: " + e.Message);
                Debug.log(e.StackTrace);
            }
        }

        /// <summary>
        /// Writes the whole in-memory list over the section in the config file. If reading the
        /// section throws, the file is deleted and reopened. A missing section is created, and an
        /// existing one is cleared and refilled in list order before saving. Errors are logged and
        /// not reported, so Add and Remove still succeed when the save fails.
        /// </summary>
        private void SaveRoamingConfiguration()
        {
            string SECTIONNAME = "DeviceDatabase";
            DeviceDatabaseConfigurationSection dd = null;

            try
            {
                // To view mapped settings, use any of the overloaded
                // method signatures of the OpenMappedExeConfiguration method.   
                ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
                fileMap.ExeConfigFilename = GetRoamingConfigFilename();

                Configuration config = ConfigurationManager.OpenMappedExeConfiguration(
                      fileMap, ConfigurationUserLevel.None);

                try
                {
                    // Get the mapped configuration file.
                    dd =
                        (DeviceDatabaseConfigurationSection)config.GetSection(
                          SECTIONNAME);
                }
                catch
                {
                    //remove file if it's got something wacked in it (like an empty section)
                    File.Delete(fileMap.ExeConfigFilename);
                    dd = null;

                    config =  ConfigurationManager.OpenMappedExeConfiguration(
                      fileMap, ConfigurationUserLevel.None);
                }

                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection(
                  SECTIONNAME);

                if (dd == null)
                {
                    dd = new DeviceDatabaseConfigurationSection();
                    dd.SectionInformation.AllowExeDefinition = ConfigurationAllowExeDefinition.MachineToLocalUser;
                    dd.SectionInformation.AllowOverride = true;
                    dd.SectionInformation.Type = "BranoRa.DeviceDatabaseConfigurationSection, " + "BranoRa_Reader";
                    for (int i = 0; i < Devices.Count; i++)
                    {
                        dd.DeviceDatabaseElement.Add(Devices[i]);
                    }
                    config.Sections.Add(SECTIONNAME, dd);
                }
                else
                {
                    // Clearing first makes the saved section match the list exactly, so removed
                    // devices disappear from the file.
                    dd.DeviceDatabaseElement.Clear();
                    for (int i = 0; i < Devices.Count; i++)
                    {
                        dd.DeviceDatabaseElement.Add(Devices[i]);
                    }
                }
                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection(
                  SECTIONNAME);

                // Write the application configuration file name to
                // the log.
                Debug.log("Configuration file is: " + config.FilePath);
            }
            catch (ConfigurationErrorsException e)
            {
                Debug.status("Unable to save device database config file");
                Debug.log("Exception error: " + e.Message);
                Debug.log(e.StackTrace);
            }
            catch (Exception e)
            {
                Debug.status("Unable to save device database config file");
                Debug.log("Exception error: " + e.Message);
                Debug.log(e.StackTrace);
            }
        }

    }
}
