/*
 * Keeps a single process-wide list of download schedules and mirrors it into a per-user
 * configuration file whose name carries a _ddb suffix. Reading Instance runs Instantiate, which
 * loads the file through GetRoamingConfiguration under a lock. If loading leaves no instance, it
 * backs the file up, queues an error message, and starts with an empty list that is saved at once.
 * Add, Remove, DeviceRemoving and Close change Schedules while holding _schedule_mutex; the first
 * three then rewrite the whole file with SaveConfiguration. Add and Remove raise their events
 * outside the mutex. Schedule IDs come from _count, which loading sets one past the highest stored
 * ID.
 */
using System;
using System.Configuration;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using System.Windows.Forms;
using System.Threading;
using System.IO;

namespace BranoRa
{
    /// <summary>
    /// Deriving from ConfigurationElement lets Schedules be stored through the base indexer as a
    /// configuration property.
    /// </summary>
    public class DownloadDatabase : ConfigurationElement
    {
        private int _count;                             // used monotonically to assign ids to new elements
        private System.Threading.Mutex _schedule_mutex; // protects access to the schedule collection
        private object _pulse_object;                   // the lock object for the pulse
        /// <summary>
        /// Set by the loading methods, which start by clearing it to null. Volatile so the unlocked
        /// null test in Instantiate sees an assignment made by another thread.
        /// </summary>
        private static volatile DownloadDatabase instance;
        private static object syncRoot = new object();
        private static int count = 0;
        public delegate void ScheduleAddedEventHandler(DownloadDatabase sender, int dsid);
        public event ScheduleAddedEventHandler ScheduleAdded;
        public delegate void ScheduleRemovedEventHandler(DownloadDatabase sender, int dsid);
        public delegate void ScheduleRemovingEventHandler(DownloadDatabase sender, int dsid);
        public event ScheduleRemovedEventHandler ScheduleRemoving;
        public event ScheduleRemovedEventHandler ScheduleRemoved;

        private DownloadDatabase()
        {
            // Building an instance registers Shutdown as an exit callback and subscribes to
            // DeviceDatabase and UserInfo. Constructing it therefore touches both of those
            // singletons.
            BranoRaExit.AddCallback(new BranoRaExit.ShutdownCallbackDelegate(Shutdown));
            _pulse_object = new object();
            ScheduleRemoving = null;
            ScheduleRemoved = null;
            // Events start with no subscribers. Handlers attached later run synchronously on the
            // thread that made the change.
            ScheduleAdded = null;

            _count = 0;
            _schedule_mutex = new System.Threading.Mutex();
            DeviceDatabase.Instance.DeviceRemoving += new DeviceDatabase.DeviceRemovedEventHandler(DeviceRemoving);

            UserInfo.Instance.Changed += new UserInfo.ChangedDelegate(Instance_Changed);
        }

        private void Shutdown()
        {
            try
            {
                // Close empties the in-memory list without saving. Any exception is written to the
                // console instead of escaping into the exit sequence.
                Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }

        public static void Instantiate()
        {
            // only create one singleton instance
            if (instance == null)
            {
                // Double-checked lock: the outer test skips locking once an instance exists, and
                // the inner one stops a thread that waited on syncRoot from loading a second time.
                lock (syncRoot)
                {
                    if (instance == null)
                    {
                        // On success the loader sets instance. If it throws before the instance is
                        // built, instance stays null, and IsInitialized reports that.
                        GetConfiguration();
                        if (!IsInitialized)
                        {
                            // The backup is taken before SaveConfiguration below can delete or
                            // rewrite the same file, so the unreadable content is kept. backup is
                            // null when no free name was found or the copy failed.
                            string backup = BackupConfiguration();
                            string message = "Device download config file corrupt.  Ignoring.";
                            if (backup != null) message += "\nBackup of config file saved to " + backup;
                            MessageQueue.AddMessage(new Message(null, message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error));
                            // The fallback instance keeps the constructor's _count of 0 and an
                            // empty schedule collection.
                            instance = new DownloadDatabase();
                            // Saving now replaces the unreadable section with the empty list.
                            instance.SaveConfiguration();
                        }
                    }
                }
            }
        }

        public static bool IsInitialized { get { return instance != null; } }
        public static DownloadDatabase Instance
        {
            get
            {
                // Every read goes through Instantiate, so the first read may load the file and
                // queue an error message.
                Instantiate();
                return instance;
            }
        }

        private void Instance_Changed(object sender)
        {
            // Wakes one thread blocked in Monitor.Wait on _pulse_object, if there is one. The lock
            // is required because Monitor.Pulse throws unless the caller owns the lock.
            lock (_pulse_object)
            {
                Monitor.Pulse(_pulse_object);
            }
        }

        private void DeviceRemoving(DeviceDatabase sender, int device_data_id)
        {
            // Runs before DeviceDatabase removes a device. Every schedule whose DeviceDataID
            // matches is dropped, then the file is saved.
            _schedule_mutex.WaitOne();
            for (int i = 0; i < Schedules.Count; i++)
            {
                if (Schedules[i].DeviceDataID == device_data_id)
                {
                    Schedules.RemoveAt(i);
                    // After RemoveAt, the next element slides into slot i, so i steps back to test
                    // it too. With matches at positions 2 and 3, both are removed.
                    i--;
                }
            }
            _schedule_mutex.ReleaseMutex();
            SaveConfiguration();
        }

        public int Add(DownloadSchedule ds)
        {
            // With _count 5: ds.ID becomes 5, ScheduleAdded carries 5, the method returns 5, and
            // _count is left at 6.
            ds.ID = _count;

            //save results (maintain memory only)
            _schedule_mutex.WaitOne();
            Schedules.Add(ds);
            _schedule_mutex.ReleaseMutex();

            //save results (maintain memory and registry)
            SaveConfiguration();
            // Listeners are told only after the schedule is both in memory and written to the
            // file.
            if (ScheduleAdded != null) ScheduleAdded(this, ds.ID);

            // incriment count here since it is returned
            return _count++;
        }

        public DownloadSchedule Get(int dsid)
        {
            // retrieve results (maintain memory only) 
            DownloadSchedule results = null;
            // Linear search under the mutex for the first schedule with that ID. Returns the
            // stored element itself, or null when none matches.
            _schedule_mutex.WaitOne();
            for (int i = 0; i < Schedules.Count; i++)
            {
                if (dsid == Schedules[i].ID)
                {
                    results = Schedules[i];
                    break;
                }
            }
            _schedule_mutex.ReleaseMutex();

            return results;
        }

        public void Remove(int dsid)
        {
            // ScheduleRemoving fires before the list changes, so handlers can still Get the
            // schedule. Every entry with that ID is then removed, the file is saved, and
            // ScheduleRemoved fires. An unknown ID still saves and raises both events.
            if (ScheduleRemoving != null) ScheduleRemoving(this, dsid);
            // remove schedule
            //   (maintain memory only)
            _schedule_mutex.WaitOne();
            for (int i = 0; i < Schedules.Count; i++)
            {
                if (dsid == Schedules[i].ID)
                {
                    Schedules.RemoveAt(i);
                    i--;
                }
            }
            _schedule_mutex.ReleaseMutex();

            // update configuration 
            //   (maintain memory and registry)
            SaveConfiguration();
            if (ScheduleRemoved != null) ScheduleRemoved(this, dsid);
        }

        public void Modify(DownloadSchedule ds)
        {
            // Scans under the mutex for a stored schedule with ds.ID. The flag is tested after the
            // mutex is released, and a missing ID throws.
            _schedule_mutex.WaitOne();
            bool found = false;
            for (int i = 0; i < Schedules.Count; i++)
            {
                if (Schedules[i].ID == ds.ID)
                {
                    found = true;
                    break;
                }
            }
            _schedule_mutex.ReleaseMutex();
            if (!found) throw new Exception("Tried to modify a schedule that didn't exist");
        }

        public void Close()
        {
            // RemoveAt(0) followed by i-- back to 0 repeats until Count is 0, emptying the
            // in-memory list. The file is not rewritten here.
            _schedule_mutex.WaitOne();
            for (int i = 0; i < Schedules.Count; i++)
            {
                Schedules.RemoveAt(i);
                i--;
            }
            _schedule_mutex.ReleaseMutex();
        }

        [ConfigurationProperty("schedules", IsRequired = true)]
        public DownloadScheduleElementCollection Schedules
        {
            get
            {
                // The getter takes no lock. The methods here that loop over Schedules hold
                // _schedule_mutex themselves.
                return (DownloadScheduleElementCollection)base["schedules"];
            }
            private set
            {
                // Called by the loaders. Under the mutex it clears the collection currently stored
                // and installs value, then saves after releasing the mutex.
                _schedule_mutex.WaitOne();
                DownloadScheduleElementCollection schedule_list = (DownloadScheduleElementCollection)base["schedules"];
                if (schedule_list != null)
                {
                    schedule_list.Clear();
                }
                base["schedules"] = value;
                _schedule_mutex.ReleaseMutex();
                SaveConfiguration();
            }
        }

        private static string BackupConfiguration()
        {
            // These three wrappers select the per-user roaming file.
            return BackupRoamingConfiguration();
        }

        private static void GetConfiguration()
        {
            GetRoamingConfiguration();
        }

        public void SaveConfiguration()
        {
            SaveRoamingConfiguration();
        }

        private static string BackupRoamingConfiguration()
        {
            // Tries name.bak first, then name0.bak through name99.bak. For "x_ddb.config" with
            // "x_ddb.config.bak" and "x_ddb.config0.bak" taken, the copy goes to
            // "x_ddb.config1.bak". Returns null when all 101 names exist or any step throws, for
            // instance when the source file is missing.
            string fn = GetRoamingConfigFilename();
            string backup = fn + ".bak";
            try
            {
                // find a unique filename
                if (System.IO.File.Exists(backup))
                {
                    for (int i = 0; i < 100; i++)
                    {
                        backup = fn + i.ToString() + ".bak";
                        if (!System.IO.File.Exists(backup))
                        {
                            break;
                        }
                    }
                }
                if (System.IO.File.Exists(backup)) return null;
                else System.IO.File.Copy(fn, backup);
            }
            catch
            {
                return null;
            }
            return backup;
        }

        private static string BackupAppConfiguration()
        {
            // Uses the same free-name search and copy as BackupRoamingConfiguration, applied to
            // the name from GetAppConfigFilename. Any exception yields null.
            string fn = GetAppConfigFilename();
            string backup = fn + ".bak";
            try
            {
                // find a unique filename
                if (System.IO.File.Exists(backup))
                {
                    for (int i = 0; i < 100; i++)
                    {
                        backup = fn + i.ToString() + ".bak";
                        if (!System.IO.File.Exists(backup))
                        {
                            break;
                        }
                    }
                }
                if (System.IO.File.Exists(backup)) return null;
                else System.IO.File.Copy(fn, backup);
            }
            catch
            {
                return null;
            }
            return backup;
        }

        private static string GetRoamingConfigFilename()
        {
            // Takes the per-user roaming-and-local config path from the configuration system.
            // GetPreviousRoamingConfigFilename relies on that file's parent folder being named by
            // a version.
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            count++;
            string fn = config.FilePath;
            // Inserts _ddb before the extension: "user.config" becomes "user_ddb.config". A name
            // with no extension just gets _ddb appended.
            if (Path.HasExtension(fn))
            {
                string ext = Path.GetExtension(fn);
                fn = fn.Substring(0, fn.Length - ext.Length) + "_ddb" + ext;
            }
            else fn += "_ddb";
            return fn;
        }

        /// <summary>
        /// This updates the filename for the configuration file, returning the correct one for the current version of the
        /// software.  This replaces any attempt to open the configuration file for any version of BranoRa, including 1.0.0.0.
        /// There are a number of restructuring of devices that have been made over the years, and so
        /// this replaces the former with an attempt to load the latest version, and then kicks out if the configuration is not appropriate to the
        /// actual code version, and simply tries the next-most-recent version.
        /// </summary>
        /// <param name="fn">The full path of the file with the BranoRa version architecture, thus this is the path of the current BranoRa version we are updating from, not this one</param>
        private static string GetPreviousRoamingConfigFilename(string fn, out Version thisVersion, out Version prevVersion)
        {
            string dir = Directory.GetParent(fn).FullName;
            // The folder holding fn must have a version as its name; otherwise the Version
            // constructor throws to the caller.
            thisVersion = new Version(Directory.GetParent(fn).Name);
            prevVersion = null;

            string prevFile = null;
            foreach (var f in Directory.GetParent(dir).GetDirectories())
            {
                // skip this one, because its the one that could not be loaded
                if(f.FullName == dir) continue;
                Version v;
                try { v = new Version(f.Name); }
                catch { continue; }
                // we need previous, not this, or future version
                if (v >= thisVersion) continue;
                // get the most recent of the previous releases
                if (prevVersion == null || prevVersion < v)
                {
                    prevVersion = v;
                    prevFile = f.FullName;
                }
            }

            // nothing found
            if (prevFile == null) return null;

            // prevFile is already a full path, so the outer Path.Combine returns it unchanged as
            // the folder. The result is that folder plus fn's own file name.
            return Path.Combine(Path.Combine(Directory.GetParent(dir).FullName, prevFile), Path.GetFileName(fn));
        }

        private static string GetAppConfigFilename()
        {
            string exeFile = System.Environment.GetCommandLineArgs()[0];
            // The first command-line argument is resolved against the current directory;
            // Path.Combine leaves it unchanged when it is already absolute.
            string exeFilePath = System.IO.Path.Combine(System.Environment.CurrentDirectory, exeFile);
            try
            {
                System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(exeFilePath);
                string fn = config.FilePath;
                if (Path.HasExtension(fn))
                {
                    string ext = Path.GetExtension(fn);
                    fn = fn.Substring(0, fn.Length - ext.Length) + "_ddb." + ext;
                }
                else fn += "_ddb";
            }
            catch (Exception e)
            {
                Console.Write("Config caught exception " + e.ToString());
            }

            return null;
        }

        private static void GetRoamingConfiguration()
        {
            // Any exception thrown before the instance is built leaves instance null, which sends
            // Instantiate into its fallback.
            instance = null;
            int max_id = 1;

            string keyname = "DownloadDatabase";
            DownloadDatabaseConfigurationSection ddcs = null;
            ExeConfigurationFileMap fileMap;
            System.Configuration.Configuration config;
            string fn = GetRoamingConfigFilename();
            bool copied = false;
            try
            {
                // The loop repeats only after an older file has been copied in, which happens once;
                // every other path breaks or throws.
                while(fn != null)
                {
                    fileMap = new ExeConfigurationFileMap();
                    fileMap.ExeConfigFilename = fn;
                    // Opens fn as a standalone mapped file rather than through the per-user level.
                    config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
                    Debug.log("Configuration file is: " + config.FilePath);
                    ddcs = (DownloadDatabaseConfigurationSection)(config.GetSection(keyname));
                    config.Save(ConfigurationSaveMode.Modified);
                    ConfigurationManager.RefreshSection(keyname);

                    // The file has no DownloadDatabase section: try migrating the newest older
                    // version's file, and otherwise create an empty section.
                    if (ddcs == null)
                    {
                        try
                        {
                            Version thisVersion, prevVersion;
                            // This call throws when fn's folder name is not a version. The catch
                            // below then leads to the empty-section path.
                            string prevFile = GetPreviousRoamingConfigFilename(fn, out thisVersion, out prevVersion);
                            // Once copied is set, a reopened file that still lacks the section
                            // goes to the empty section instead of being copied again.
                            if (prevFile != null && !copied)
                            {
                                string dir = Path.GetDirectoryName(fn);
                                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                                // Replaces the file that the save above may have created.
                                File.Copy(prevFile, fn, true);
                                copied = true;

                                // the config needs to change assemblies between App 1.0.0.0 and 2022.5.1.1
                                if (prevVersion.Major == 1 && prevVersion.MajorRevision == 0 && prevVersion.Minor == 0 && prevVersion.MinorRevision == 0)
                                    ConfigUpdate.ReplaceInFile(fn,
                                        "BranoRa.DownloadDatabaseConfigurationSection, BranoRa_Reader, Version=2022.11.8.1, Culture=neutral, PublicKeyToken=cb0e10b7555c4b75",
                                        "BranoRa.DownloadDatabaseConfigurationSection, BranoRa_Reader");

                                // try to open the upgraded config again
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            Debug.log("Unable to open backup config file.  Exception: " + ex.Message);
                            Debug.log(ex.StackTrace);
                            ddcs = null;
                        }

                        // Reached for an empty or unmigratable file. A fresh section is registered
                        // with the assembly-qualified type name and per-user definition, then
                        // saved; max_id stays 1.
                        if (ddcs == null)
                        {
                            ddcs = new DownloadDatabaseConfigurationSection();
                            ddcs.SectionInformation.AllowExeDefinition = ConfigurationAllowExeDefinition.MachineToLocalUser;
                            ddcs.SectionInformation.AllowOverride = true;
                            ddcs.SectionInformation.Type = "BranoRa.DownloadDatabaseConfigurationSection, BranoRa_Reader";
                            config.Sections.Add(keyname, ddcs);
                            config.Save(ConfigurationSaveMode.Modified);
                            ConfigurationManager.RefreshSection(keyname);
                        }
                    }
                    else
                    {
                        // Sets max_id one past the highest stored ID: stored IDs 3 and 7 give 8,
                        // and no schedules give 1.
                        for (int i = 0; i < ddcs.DownloadDatabaseElement.Count; i++)
                        {
                            if (ddcs.DownloadDatabaseElement[i].ID >= max_id)
                                max_id = ddcs.DownloadDatabaseElement[i].ID + 1;
                        }
                    }
                    // Assigning Schedules runs the private setter, which saves the file again.
                    // _count is set afterwards, so the next Add uses max_id.
                    instance = new DownloadDatabase();
                    instance.Schedules = ddcs.DownloadDatabaseElement;
                    instance._count = max_id;
                    break;
                }
            }
            catch(ConfigurationErrorsException e)
            {
                // Both handlers only log. Instantiate sees the failure only when it happened
                // before the instance was built.
                Debug.status("Unable to read download database config file");
                Debug.log("Exception error: " + e.Message);
                Debug.log(e.StackTrace);
            }
            catch(Exception e)
            {
                // unable to read download database, so roll back
                Debug.status("Unable to read download database config file");
                Debug.log("Exception error: " + e.Message);
                Debug.log(e.StackTrace);
            }
        }

        /// <summary>
        /// Rewrites the whole schedule list into the _ddb file. Errors are logged and swallowed, so
        /// callers such as Add carry on with only the in-memory change.
        /// </summary>
        private void SaveRoamingConfiguration()
        {
            // save it
            string keyname = "DownloadDatabase";
            DownloadDatabaseConfigurationSection ddcs = null;
            try
            {
                ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
                fileMap.ExeConfigFilename = GetRoamingConfigFilename();

                System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
                try
                {
                    // A section that cannot be read is handled by deleting the file and reopening,
                    // which starts from an empty configuration; the old contents are not kept.
                    ddcs = (DownloadDatabaseConfigurationSection)(config.GetSection(keyname));
                }
                catch
                {
                    File.Delete(fileMap.ExeConfigFilename);
                    ddcs = null;
                    config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
                }
                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection(keyname);
                if (ddcs == null)
                {
                    // A new section is typed and registered the same way as in
                    // GetRoamingConfiguration, so a later load can cast it back.
                    ddcs = new DownloadDatabaseConfigurationSection();
                    ddcs.SectionInformation.AllowExeDefinition = ConfigurationAllowExeDefinition.MachineToLocalUser;
                    ddcs.SectionInformation.AllowOverride = true;
                    ddcs.SectionInformation.Type = "BranoRa.DownloadDatabaseConfigurationSection, BranoRa_Reader";
                    _schedule_mutex.WaitOne();
                    for (int i = 0; i < Schedules.Count; i++) ddcs.DownloadDatabaseElement.Add(Schedules[i]);
                    _schedule_mutex.ReleaseMutex();

                    config.Sections.Add(keyname, ddcs);
                }
                else
                {
                    // Existing entries are replaced rather than merged, so removed schedules also
                    // disappear from the file.
                    ddcs.DownloadDatabaseElement.Clear();
                    _schedule_mutex.WaitOne();
                    for (int i = 0; i < Schedules.Count; i++) ddcs.DownloadDatabaseElement.Add(Schedules[i]);
                    _schedule_mutex.ReleaseMutex();
                }
                // Full: in Modified mode a reloaded port 0, equal to the default, is left out.
                config.Save(ConfigurationSaveMode.Full);
                ConfigurationManager.RefreshSection(keyname);
                Debug.log("Configuration file is: " + config.FilePath);
            }
            catch (ConfigurationErrorsException e)
            {
                Debug.status("Unable to save download database config file");
                Debug.log("Exception error: " + e.Message);
                Debug.log(e.StackTrace);
            }
            catch (Exception e)
            {
                Debug.status("Unable to save download database config file");
                Debug.log("Exception error: " + e.Message);
                Debug.log(e.StackTrace);
            }
        }

        private static void GetAppConfiguration()
        {
            // Alternative loader for the executable's own config file. It adds the section if
            // absent, then builds the instance with _count one past the highest ID, as the roaming
            // loader does. Only ConfigurationErrorsException is caught; other exceptions reach the
            // caller.
            instance = null;
            string exeFile = System.Environment.GetCommandLineArgs()[0];
            string exeFilePath = System.IO.Path.Combine(
                 System.Environment.CurrentDirectory, exeFile);

            try
            {
                System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(exeFilePath);
                // Get Settings.
                string keyname = "DownloadDatabase";
                DownloadDatabaseConfigurationSection ddcs = new DownloadDatabaseConfigurationSection();
                if (config.Sections[keyname] == null)
                {
                    config.Sections.Add(keyname, ddcs);
                    config.Save(ConfigurationSaveMode.Modified);
                    ConfigurationManager.RefreshSection(keyname);
                }
                ddcs = (DownloadDatabaseConfigurationSection)(config.GetSection(keyname));
                instance = new DownloadDatabase();
                int max_id = 1;
                for (int i = 0; i < ddcs.DownloadDatabaseElement.Count; i++)
                {
                    if (ddcs.DownloadDatabaseElement[i].ID >= max_id)
                        max_id = ddcs.DownloadDatabaseElement[i].ID + 1;
                }
                instance.Schedules = ddcs.DownloadDatabaseElement;
                instance._count = max_id;
            }
            catch (ConfigurationErrorsException e)
            {
                Debug.status("Unable to read download database config file");
                Debug.log("Exception error: " + e.Message);
                Debug.log(e.StackTrace);
            }
        }

        private void SaveAppConfiguration()
        {
            string exeFile = System.Environment.GetCommandLineArgs()[0];
            string exeFilePath = System.IO.Path.Combine(
                 System.Environment.CurrentDirectory, exeFile);

            // get configuration
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(exeFilePath);

            // save it
            try
            {
                // update the setting added in the application UI
                string keyname = "DownloadDatabase";
                DownloadDatabaseConfigurationSection ddcs = new DownloadDatabaseConfigurationSection();
                if (config.Sections[keyname] == null)
                {
                    config.Sections.Add(keyname, ddcs);
                    config.Save(ConfigurationSaveMode.Modified);
                    ConfigurationManager.RefreshSection(keyname);
                }
                ddcs = (DownloadDatabaseConfigurationSection)(config.GetSection(keyname));
                // The section's entries are replaced by the current schedules, copied under the
                // mutex.
                ddcs.DownloadDatabaseElement.Clear();
                _schedule_mutex.WaitOne();
                for (int i = 0; i < Schedules.Count; i++) ddcs.DownloadDatabaseElement.Add(Schedules[i]);
                _schedule_mutex.ReleaseMutex();
                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection(keyname);
            }
            catch (ConfigurationErrorsException e)
            {
                Debug.status("Unable to save download database config file");
                Debug.log("Exception error: " + e.Message);
                Debug.log(e.StackTrace);
            }

            Debug.log("Configuration file is: " + config.FilePath);
        }

        private static void MapExeConfiguration()
        {
            // Saves the executable's configuration as a copy named after the first command-line
            // argument plus ".2.config", opens that copy, and makes sure it has a DownloadDatabase
            // section.
            instance = null;

            // Get the configuration.
            System.Configuration.Configuration config;
            config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            Console.WriteLine(config.FilePath);
            if (config == null)
            {
                Console.WriteLine("The configuration file does not exist.");
                Console.WriteLine("Use OpenExeConfiguration to create the file.");
            }
            // Get the full file path.
            string exe_file = System.Environment.GetCommandLineArgs()[0];
            string filePath = exe_file + ".2.config";
            config.SaveAs(filePath, ConfigurationSaveMode.Full);
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = filePath;
            config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

            // Get Settings.
            string keyname = "DownloadDatabase";
            DownloadDatabaseConfigurationSection ddcs = (DownloadDatabaseConfigurationSection)(config.GetSection(keyname));
            if (ddcs == null)
            {
                ddcs = new DownloadDatabaseConfigurationSection();
                config.Sections.Add(keyname, ddcs);
            }
            else ddcs = (DownloadDatabaseConfigurationSection)(config.GetSection(keyname));
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection(keyname);
            // instance was cleared at the start, so this read runs Instantiate and loads from the
            // roaming _ddb file, not from the copy made here.
            DownloadDatabase dd = Instance;

            Debug.log("Configuration file is: " + config.FilePath);
        }

    }
}
