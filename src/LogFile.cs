/*
 * Appends text to per-id log files named "<id>.log" and kept in the directory of the per-user
 * config file. Before each append, a file past 1,000,000 bytes is rotated, keeping
 * Settings.Default.NumLogFiles older copies numbered from 0. A static lock serializes writers
 * within the process, and every failure is swallowed, so logging never throws to its caller.
 */
using System.IO;
using System.Configuration;
using BranoRa.Properties;

namespace BranoRa
{
	public class LogFile
	{
		static string directory = null;

		private static string GetRoamingConfigFilename()
		{
			Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
			return config.FilePath;
		}

		public static string GetDirectory()
		{
			// Computed on the first call and cached in directory from then on.
			if(directory == null)
				directory = Path.GetDirectoryName(GetRoamingConfigFilename());

			return directory;
		}

		public static string GetFilename(string log_id)
		{
			return Path.Combine(GetDirectory(), log_id + ".log");
		}

		private static object _sync = new object();

		/// <summary>
		/// A missing or unreadable file counts as not full, so the first append creates it.
		/// </summary>
		private static bool FileIsFull(string filename)
		{
			try
			{
				FileInfo info = new FileInfo(filename);
				if(info.Length > 1000000L)
					return true;
			} catch
			{
			}
			return false;
		}

		/// <summary>
		/// Example with NumLogFiles 3 and "a.log": a.2.log is deleted, a.1.log moves to a.2.log,
		/// a.0.log moves to a.1.log, and a.log becomes a.0.log. Numbered files that do not exist
		/// are skipped.
		/// </summary>
		private static void RotateFiles(string filename)
		{
			string ext = Path.GetExtension(filename);
			string basename = filename.Substring(0, filename.Length - ext.Length);

			string from;
			string to = basename + "." + (Settings.Default.NumLogFiles - 1).ToString() + ext;
			
			if(File.Exists(to))
				File.Delete(to);

			for(int i = Settings.Default.NumLogFiles - 2; i >= 0; i --)
			{
				from = basename + "." + i.ToString() + ext;
				if(File.Exists(from))
					File.Move(from, to);
				to = from;
			}

			from = filename;
			File.Move(from, to);
		}


		public static void Add(string log_id, string message)
		{
			string filename = GetFilename(log_id);
			lock (_sync)
			{
				try
				{
					if(FileIsFull(filename))
						RotateFiles(filename);
					File.AppendAllText(filename, message);
				} catch
				{
				}
			}
		}

	}
}
