using System;

namespace BranoRa
{
	public class DeviceComVersion2DeviceInfo : DeviceComVersion2Info
	{
		public DeviceComVersion2DeviceInfo(DeviceComVersion2 device)
			: base(device)
		{
		}
		public override DeviceDownloadInfo Download(BranoRaStream stream, Cache <Type, DeviceDownloadInfo> cache)
		{
			DeviceType type = DeviceType.Unknown;
			DeviceInfo info = null;
			Stream = stream;
			try
			{
				DeviceDownloadInfo result = null;
				// The early return still passes through finally, so End is called even though
				// Start was not.
				if (cache.TryGetValue(typeof(DeviceInfo), out result))
				{
					return (DeviceInfo)result;
				}
				int line_timeout = 3000;
				info = new DeviceInfo();
				String error;
				byte[] command_bytes = new byte[2];
				command_bytes[0] = Convert.ToByte('I');
				command_bytes[1] = Convert.ToByte('\n');
				Start(command_bytes, command_bytes.Length);
				WaitForLine(4, line_timeout);
				int lineno = 0;
				// Each message is set before its check and cleared on a match, so AddError gets
				// text only for a line that failed.
				error = "Expected line " + lineno.ToString() + " to contain \"ThermaViewer <firmware version>\"\n";
				// ThermaViewer maps to TV1 and ThermaViewer2 to TV2a; any other name is queued as
				// an error and the type stays Unknown.
				if (Tokens.NumTokens(lineno) == 2)
				{
					if (Tokens.GetToken(lineno, 0).CompareTo("ThermaViewer") == 0)
					{
						type = DeviceType.TV1;
						info.FirmwareVersion = Tokens.GetToken(lineno, 1);
						error = "";
					}
					else if (Tokens.GetToken(lineno, 0).CompareTo("ThermaViewer2") == 0)
					{
						type = DeviceType.TV2a;
						info.FirmwareVersion = Tokens.GetToken(lineno, 1);
						error = "";
					}
				}
				AddError(error);
				lineno++;
				error = "Expected line " + lineno.ToString() + " to contain \"Serial <serial number>\"\n";
				if (Tokens.NumTokens(lineno) == 2)
				{
					if (Tokens.GetToken(lineno, 0).CompareTo("Serial") == 0)
					{
						info.SerialNumber = Tokens.GetToken(lineno, 1);
						error = "";
					}
				}
				AddError(error);
				lineno++;
				error = "Expected line " + lineno.ToString() + " to contain \"<number> ports\"\n";
				if (Tokens.NumTokens(lineno) == 2)
				{
					if (Tokens.GetToken(lineno, 1).CompareTo("ports") == 0)
					{
						// A non-numeric count is caught here, so it becomes a queued line error
						// rather than an unexpected exception.
						try
						{
							info.NumPorts = Convert.ToInt32(Tokens.GetToken(lineno, 0));
							error = "";
						}
						catch (Exception)
						{
						}
					}
				}
				AddError(error);
				lineno++;
				error = "Expected line " + lineno.ToString() + " to contain \"<number> channels\"\n";
				if (Tokens.NumTokens(lineno) == 2)
				{
					if (Tokens.GetToken(lineno, 1).CompareTo("channels") == 0)
					{
						try
						{
							info.NumChannels = Convert.ToInt32(Tokens.GetToken(lineno, 0));
							error = "";
						}
						catch (Exception)
						{
						}
					}
				}
				AddError(error);
				lineno++;
				error = "Expected line " + lineno.ToString() + " to contain \"<number> bytes memory\"\n";
				if (Tokens.NumTokens(lineno) == 3)
				{
					if (Tokens.GetToken(lineno, 1).CompareTo("bytes") == 0 &&
							Tokens.GetToken(lineno, 2).CompareTo("memory") == 0)
					{
						try
						{
							info.MemorySize = Convert.ToInt32(Tokens.GetToken(lineno, 0));
							error = "";
						}
						catch (Exception)
						{
						}
					}
				}
				AddError(error);
				lineno++;
				// Throws if any line failed; the outer catch passes that parse exception on, so a
				// partly filled info is neither cached nor returned.
				CheckErrors();

				// The type is stored only after every line passed, and the entry is keyed by
				// typeof(DeviceInfo), the key the early lookup checks.
				info.DeviceType = type;

				cache.Add(typeof(DeviceInfo), info);
			}
			catch (Exception e)
			{
				// Any exception but a parse failure is logged; every one is rethrown.
				if (e.GetType() != typeof(DeviceComParseException))
				{
					Debug.log("Unexpected exception caught while downloading from "
							+ Stream.DevicePort.Address
							+ ": "
							+ e.Message
							+ Environment.NewLine
							+ e.StackTrace);
				}
				throw;
			}
			finally
			{
				try
				{
					End();
				}
				catch (Exception e)
				{
					Debug.log("Unexpected exception caught: "
							+ e.Message
							+ Environment.NewLine
							+ e.StackTrace);
				}
			}
			return info;
		}
	}
}
