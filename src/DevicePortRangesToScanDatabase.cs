/*
 * Keeps one process-wide list of device port ranges to scan. The list is loaded from and saved to
 * a per-user XML configuration file whose name is the user config path with
 * "_device_port_ranges_to_scan" put before its extension. Instance or Instantiate loads it once.
 * If loading leaves no instance, the file is backed up, an error is queued through MessageQueue,
 * and a default list holding AllSerialPorts is used. Add, Remove and Clear change the list under a
 * mutex, then rewrite the whole file and raise DevicePortRangesUpdated. Enumeration takes the
 * mutex for one item at a time, so SaveRoamingConfiguration can walk the list while other threads
 * change it.
 */
using System;
using System.IO;
using System.Configuration;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using System.Windows.Forms;
using System.Threading;

namespace BranoRa
{
	public class DevicePortRangesToScanDatabase: ConfigurationElement, IEnumerable
	{
		/// <summary>
		/// Guards DevicePortRangesToScan. Each method releases it before calling SaveConfiguration
		/// or raising the event, so neither of those runs while it is held.
		/// </summary>
		Mutex _device_port_ranges_mutex;
		object _pulse_object;

		private DevicePortRangesToScanDatabase()
		{
			_pulse_object = new object();
			_device_port_ranges_mutex = new Mutex(false);
			DevicePortRangesUpdated = null;
		}

		private static object syncRoot = new Object();
		private static int count = 0;

		/// <summary>
		/// Volatile so that the unlocked null check in Instantiate sees an instance that another
		/// thread has fully built.
		/// </summary>
		private static volatile DevicePortRangesToScanDatabase instance = null;

		/// <summary>
		/// Double-checked locking makes the load run once. GetConfiguration sets instance itself. A
		/// failure before it assigns instance leaves it null, and that is what sends control into
		/// the recovery branch below.
		/// </summary>
		public static void Instantiate()
		{
			if (instance == null)
			{
				lock (syncRoot)
				{
					if (instance == null)
					{
						GetConfiguration();
						if (!IsInitialized)
						{
							// backup_filename is null when the copy failed or every backup name
							// was taken, so the message then leaves out the path.
							string backup_filename = BackupConfiguration();
							string msg = "Device port ranges file corrupt.  Ignoring.";
							if(backup_filename != null)
								msg += "\nBackup of config file saved to " + backup_filename;
							MessageQueue.AddMessage(new Message(null, msg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error));
							// The recovery instance is saved at once, which overwrites the
							// unreadable file with a list holding only AllSerialPorts.
							instance = new DevicePortRangesToScanDatabase();
							instance.DevicePortRangesToScan.Add(DeviceSerialPortRange.AllSerialPorts);
							instance.SaveConfiguration();
						}
					}
				}
			}
		}

		public static bool IsInitialized { get{ return (instance != null);}}

		public delegate void DevicePortRangesUpdatedDelegate(DevicePortRangesToScanDatabase sender);
		public event DevicePortRangesUpdatedDelegate DevicePortRangesUpdated;

		public static DevicePortRangesToScanDatabase Instance
		{
			get
			{
				// Instantiate is called on each access but does nothing once instance is set, so
				// the getter stays cheap after the first load.
				Instantiate();
				return instance;
			}
		}

		public void Add(DevicePortRange device_port_range)
		{
			_device_port_ranges_mutex.WaitOne();
			DevicePortRangesToScan.Add(device_port_range);
			_device_port_ranges_mutex.ReleaseMutex();
			SaveConfiguration();
			// Subscribers run on the caller's thread after the file is written, without the mutex
			// held.
			if(DevicePortRangesUpdated != null)
				DevicePortRangesUpdated(this);
		}

		/// <summary>
		/// Works by index. It holds the mutex only while reading one element and releases it before
		/// yield, so the mutex is never held while the caller's loop body runs. Changes made
		/// meanwhile by other threads shift the indexes, so an item may be skipped or seen twice.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			int index = 0;
			while(true)
			{
				_device_port_ranges_mutex.WaitOne();
				if(index < DevicePortRangesToScan.Count)
				{
					DevicePortRange device_port_range = DevicePortRangesToScan[index];
					_device_port_ranges_mutex.ReleaseMutex();
					index ++;
					yield return device_port_range;
				}
				else
				{
					_device_port_ranges_mutex.ReleaseMutex();
					break;
				}
			}
		}

		/// <summary>
		/// Only the first element that Equals the argument is removed. With no match the list is
		/// unchanged, but the file is still rewritten and the event still raised.
		/// </summary>
		public void Remove(DevicePortRange device_port_range)
		{
			_device_port_ranges_mutex.WaitOne();
			for(int i = 0; i < DevicePortRangesToScan.Count; i ++)
			{
				if(DevicePortRangesToScan[i].Equals(device_port_range))
				{
					DevicePortRangesToScan.RemoveAt(i);
					break;
				}
			}
			_device_port_ranges_mutex.ReleaseMutex();
			SaveConfiguration();
			if(DevicePortRangesUpdated != null)
				DevicePortRangesUpdated(this);
		}

		/// <summary>
		/// Empties the list both in memory and in the file. The event fires even when the list was
		/// already empty.
		/// </summary>
		public void Clear()
		{
			_device_port_ranges_mutex.WaitOne();
			DevicePortRangesToScan.Clear();
			_device_port_ranges_mutex.ReleaseMutex();
			SaveConfiguration();
			if(DevicePortRangesUpdated != null)
				DevicePortRangesUpdated(this);
		}

		/// <summary>
		/// Returns true as soon as any range contains the port, so an empty list gives false.
		/// </summary>
		public bool ContainsAddress(DevicePort device_port)
		{
			foreach(DevicePortRange device_port_range in Instance)
				if(device_port_range.ContainsAddress(device_port))
					return true;
			return false;
		}

		[ConfigurationProperty("device_port_ranges_to_scan", IsRequired=true)]
		public DevicePortRangesToScanElementCollection DevicePortRangesToScan
		{
			get
			{
				return (DevicePortRangesToScanElementCollection)this["device_port_ranges_to_scan"];
			}
			// Clears the previous collection before storing the new one, then saves. Because load
			// goes through this setter, each successful load also rewrites the file.
			private set
			{
				_device_port_ranges_mutex.WaitOne();
				DevicePortRangesToScanElementCollection orig = (DevicePortRangesToScanElementCollection)this["device_port_ranges_to_scan"];
				if(orig != null)
				{
					orig.Clear();
				}
				this["device_port_ranges_to_scan"] = value;
				_device_port_ranges_mutex.ReleaseMutex();
				SaveConfiguration();
			}
		}

		private static string BackupConfiguration()
		{
			return BackupRoamingConfiguration();
		}

		static void GetConfiguration()
		{
			GetRoamingConfiguration();
		}

		public void SaveConfiguration()
		{
			SaveRoamingConfiguration();
		}

		#region Roaming Configuration

		/// <summary>
		/// Example: for "user_device_port_ranges_to_scan.config" the backup is that name plus
		/// ".bak". If that exists, it tries the name plus "0.bak" through "99.bak" and takes the
		/// first free one. Returns null when all 101 names exist or any file call throws, such as
		/// when the source is missing.
		/// </summary>
		private static string BackupRoamingConfiguration()
		{
			string source = GetRoamingConfigFilename();
			string destination = source + ".bak";

			try
			{
				if(File.Exists(destination))
				{
					for(int i = 0; i < 100; i ++)
					{
						destination = source + i.ToString() + ".bak";
						if(!File.Exists(destination))
						{
							break;
						}
					}

				}

				if(!File.Exists(destination))
					File.Copy(source, destination);
				else
					return null;
			}
			catch
			{
				return null;
			}

			return destination;
		}

		private static string BackupAppConfiguration()
		{
			string source = GetAppConfigFilename();
			string destination = source + ".bak";

			try
			{
				if(File.Exists(destination))
				{
					for(int i = 0; i < 100; i ++)
					{
						destination = source + i.ToString() + ".bak";
						if(!File.Exists(destination))
						{
							break;
						}
					}

				}

				if(!File.Exists(destination))
					File.Copy(source, destination);
				else
					return null;
			}
			catch
			{
				return null;
			}

			return destination;
		}

		/// <summary>
		/// Example: a user config path ending in "user.config" becomes
		/// "user_device_port_ranges_to_scan.config" in the same directory. A path with no extension
		/// just gets the suffix appended.
		/// </summary>
		private static string GetRoamingConfigFilename()
		{
			Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
			count ++;
			string config_filepath = config.FilePath;
			if(Path.HasExtension(config_filepath))
			{
				string extension = Path.GetExtension(config_filepath);
				config_filepath = config_filepath.Substring(0, config_filepath.Length - extension.Length) + "_device_port_ranges_to_scan" + extension;
			}
			else
				config_filepath += "_device_port_ranges_to_scan";
			return config_filepath;
		}

		private static string GetPreviousRoamingConfigFilename(string fn, out Version thisVersion, out Version prevVersion)
		{
			Version curVersion;
			string fs_dir = Directory.GetParent(fn).FullName;
			thisVersion = new Version(Directory.GetParent(fn).Name);
			prevVersion = null;
			string best_fs_dir = null;
			foreach(DirectoryInfo dir_info in Directory.GetParent(fs_dir).GetDirectories())
			{
				if(dir_info.FullName == fs_dir)
					continue;
				try
				{
					curVersion = new Version(dir_info.Name);
				}
				catch
				{
					continue;
				}
				if(curVersion >= thisVersion)
					continue;
				if(prevVersion == null || prevVersion < curVersion)
				{
					prevVersion = curVersion;
					best_fs_dir = dir_info.FullName;
				}
			}
			if(best_fs_dir == null)
				return null;
			return Path.Combine(Path.Combine(Directory.GetParent(fs_dir).FullName, best_fs_dir), Path.GetFileName(fn));
		}

		private static string GetAppConfigFilename()
		{
			string exe = Environment.GetCommandLineArgs()[0];
			string exe_path = Path.Combine(Environment.CurrentDirectory, exe);
			try
			{
				Configuration config = ConfigurationManager.OpenExeConfiguration(exe_path);
				string config_filepath = config.FilePath;
				if(Path.HasExtension(config_filepath))
				{
					string extension = Path.GetExtension(config_filepath);
					config_filepath = config_filepath.Substring(0, config_filepath.Length - extension.Length) + "_device_port_ranges_to_scan." + extension;
				}
				else
					config_filepath += "_device_port_ranges_to_scan";
			}
			catch(Exception e)
			{
				Console.Write("Config caught exception " + e.ToString());
			}
			return null;
		}

		/// <summary>
		/// Assigns instance only once a section is in hand, so an exception before that leaves
		/// instance null for Instantiate to handle. Every exception is logged and swallowed here.
		/// </summary>
		private static void GetRoamingConfiguration()
		{
			// Clear out the old data.
			instance = null;
			DevicePortRangesToScanDatabaseConfigurationSection config_section = null;
			ExeConfigurationFileMap fileMap;
			Configuration config;

			string filename = GetRoamingConfigFilename();
			bool copied = false;

			try
			{
				// The body runs at most twice. A second pass happens only after the previous
				// version's file has been copied in, and copied prevents a third.
				while(filename != null)
				{
					fileMap = new ExeConfigurationFileMap();
					fileMap.ExeConfigFilename = filename;
					config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

					Debug.log("Configuration file is: " + config.FilePath);
					config_section = (DevicePortRangesToScanDatabaseConfigurationSection)config.GetSection("DevicePortRangesToScanDatabase");

					// I'm not sure if this is necessary, but it seems
					// that ConfigurationManager holds a copy of the config
					// file, which should be overwritten by RefreshSection
					// command.
					config.Save(ConfigurationSaveMode.Modified);
					ConfigurationManager.RefreshSection("DevicePortRangesToScanDatabase");

					// When GetSection returns null, the previous version's file is tried first.
					// Only if that is absent or fails is a default holding AllSerialPorts created.
					if(config_section == null)
					{
						try
						{
							Version this_version, prev_version;
							string previous_filename = GetPreviousRoamingConfigFilename(filename, out this_version, out prev_version);
							if(previous_filename != null && !copied)
							{
								string dir = Path.GetDirectoryName(filename);

								if(!Directory.Exists(dir))
									Directory.CreateDirectory(dir);
								// Replaces the file that the save above may have created. It is
								// copied once, so the loop cannot repeat forever.
								File.Copy(previous_filename, filename, true);
								copied = true;
								continue;
							}
						}
						catch(Exception e)
						{
							Debug.log("Unable to open backup config file.  Exception: " + e.Message);
							Debug.log(e.StackTrace);
							config_section = null;
						}

						if(config_section == null)
						{
							// The default section is saved and refreshed at once, so the file on
							// disk holds it before the instance is built from it.
							config_section = new DevicePortRangesToScanDatabaseConfigurationSection();
							config_section.SectionInformation.AllowExeDefinition = ConfigurationAllowExeDefinition.MachineToLocalUser;
							config_section.SectionInformation.AllowOverride = true;
							config_section.SectionInformation.Type = "BranoRa.DevicePortRangesToScanDatabaseConfigurationSection, BranoRa_Reader";

							config_section.DevicePortRangesToScanDatabaseElement = new DevicePortRangesToScanElementCollection();
							config_section.DevicePortRangesToScanDatabaseElement.Add(DeviceSerialPortRange.AllSerialPorts);
							config.Sections.Add("DevicePortRangesToScanDatabase", config_section);
							config.Save(ConfigurationSaveMode.Modified);
							ConfigurationManager.RefreshSection("DevicePortRangesToScanDatabase");
						}
					}
					instance = new DevicePortRangesToScanDatabase();
					// Goes through the private setter, which also saves the file.
					instance.DevicePortRangesToScan = config_section.DevicePortRangesToScanDatabaseElement;
					if(instance.DevicePortRangesUpdated !=  null)
						instance.DevicePortRangesUpdated(instance);
					break;
				}

				// Adjust loaded configuration items by looking up
				// names and other information in the factory tables.
				for(int i = 0; i < instance.DevicePortRangesToScan.Count; i ++)
					instance.DevicePortRangesToScan[i] = DevicePortRangeFactory.GetDevicePortRange(instance.DevicePortRangesToScan[i]);
			}
			catch(ConfigurationErrorsException e)
			{
				Debug.status("Unable to read device port ranges to scan config file");
				Debug.log("Exception error: " + e.Message);
				Debug.log(e.StackTrace);
			}
			catch(Exception e)
			{
				Debug.status("Unable to read device port ranges to scan config file");
				Debug.log("Exception error: " + e.Message);
				Debug.log(e.StackTrace);
			}
			return;
		}

		/// <summary>
		/// Rebuilds the section from the current list on every call rather than applying a change,
		/// so the file mirrors memory after each save. If reading the section throws, the file is
		/// deleted and reopened empty so the save can still go ahead. Errors are logged and never
		/// reach the caller.
		/// </summary>
		private void SaveRoamingConfiguration()
		{
			DevicePortRangesToScanDatabaseConfigurationSection config_section = null;

			try
			{
				ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
				fileMap.ExeConfigFilename = GetRoamingConfigFilename();
				Configuration config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
				try
				{
					config_section = (DevicePortRangesToScanDatabaseConfigurationSection)config.GetSection("DevicePortRangesToScanDatabase");
				}
				catch
				{
					File.Delete(fileMap.ExeConfigFilename);
					config_section = null;
					config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
				}

				// I'm not sure if this is necessary, but it seems
				// that ConfigurationManager holds a copy of the config
				// file, which should be overwritten by RefreshSection
				// command.
				config.Save(ConfigurationSaveMode.Modified);
				ConfigurationManager.RefreshSection("DevicePortRangesToScanDatabase");

				if(config_section == null)
				{
					config_section = new DevicePortRangesToScanDatabaseConfigurationSection();
					config_section.SectionInformation.AllowExeDefinition = ConfigurationAllowExeDefinition.MachineToLocalUser;
					config_section.SectionInformation.AllowOverride = true;
					config_section.SectionInformation.Type = "BranoRa.DevicePortRangesToScanDatabaseConfigurationSection, BranoRa_Reader";
					// Enumerating this takes the mutex one element at a time, so this must not run
					// while a caller already holds it on another thread.
					foreach(DevicePortRange device_port_range in this)
					{
						config_section.DevicePortRangesToScanDatabaseElement.Add(device_port_range);
					}
					config.Sections.Add("DevicePortRangesToScanDatabase", config_section);
				}
				else
				{
					config_section.DevicePortRangesToScanDatabaseElement.Clear();
					foreach(DevicePortRange device_port_range in this)
					{
						config_section.DevicePortRangesToScanDatabaseElement.Add(device_port_range);
					}
				}
				config.Save(ConfigurationSaveMode.Modified);
				ConfigurationManager.RefreshSection("DevicePortRangesToScanDatabase");
				Debug.log("Configuration file is: " + config.FilePath);
				
			}
			catch(ConfigurationErrorsException e)
			{
				Debug.status("Unable to save device port ranges to scan config file");
				Debug.log("Exception error: " + e.Message);
				Debug.log(e.StackTrace);
			}
			catch(Exception e)
			{
				Debug.status("Unable to save device port ranges to scan config file");
				Debug.log("Exception error: " + e.Message);
				Debug.log(e.StackTrace);
			}

			return;
		}

		#endregion
	}
}
