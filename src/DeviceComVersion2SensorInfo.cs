/*
 * Downloads per-port sensor descriptions with the single-letter command ? and caches the resulting
 * DeviceSensorInfoList; it can also send a sensor name to the device. The reply has one block per
 * port. A block's length depends on the port's channel count and on whether isNewFirmware holds
 * for the device info fetched first. lineno is a running cursor that every step advances, so a
 * block read short or long shifts every later port. Failed lines are queued with AddError, and the
 * list is cached only if CheckErrors passes.
 */
using System;

namespace BranoRa
{
	public class DeviceComVersion2SensorInfo : DeviceComVersion2Info
	{
		public DeviceComVersion2SensorInfo(DeviceComVersion2 device)
			: base(device)
		{
		}
		public override DeviceDownloadInfo Download(BranoRaStream stream, Cache<Type, DeviceDownloadInfo> cache)
		{
			DeviceSensorInfoList val = null;
			DeviceInfo info = null;
			Stream = stream;
			try
			{
				DeviceDownloadInfo result = null;
				// A cached list is returned at once; only a download with no queued errors is
				// added to the cache below.
				if (cache.TryGetValue(typeof(DeviceSensorInfoList), out result))
				{
					return (DeviceSensorInfoList)result;
				}
				DeviceComVersion2DeviceInfo device_info = new DeviceComVersion2DeviceInfo(Device);
				info = (DeviceInfo)device_info.Download(stream, cache);
				int line_timeout = 5000;
				String error;
				string[] bytes_line;
				byte[] command_bytes = new byte[2];
				command_bytes[0] = Convert.ToByte('?');
				command_bytes[1] = Convert.ToByte('\n');
				val = new DeviceSensorInfoList();
				// There is one entry per port, and each is created at the top of the port loop,
				// including ports that report no data.
				val.SensorInfo = new DeviceSensorInfo[info.NumPorts];
				Start(command_bytes, command_bytes.Length);
				int lineno = 0;
				int num_tokens = Tokens.NumLines();
				for (int p = 0; p < info.NumPorts; p++)
				{
					int port = p;
					int nchannels = 0;
					val[p] = new DeviceSensorInfo();
					WaitForLine(lineno, line_timeout);
					error = "Expected line " + lineno.ToString() + " to contain \"<port number>\" for port " + p.ToString() + "\n";
					if (Tokens.NumTokens(lineno) == 1)
					{
						// The port number read here is used only in later error messages. A
						// non-numeric token throws from Convert.ToInt32, and the outer catch logs
						// and rethrows it instead of queuing a line error.
						port = Convert.ToInt32(Tokens.GetToken(lineno, 0));
						error = "";
					}
					AddError(error);
					lineno++;
					WaitForLine(lineno, line_timeout);
					error = "Expected line " + lineno.ToString() + " to contain \"No data\" or \"Serial <string>\" for port " + port.ToString() + "\n";
					if (Tokens.NumTokens(lineno) == 2)
					{
						// A port with no sensor gets an empty Model and nothing else. The continue
						// skips the advance at the end of the loop, so the increment here moves
						// the cursor to the next port's first line.
						if (Tokens.GetToken(lineno, 0).CompareTo("No") == 0 &&
								Tokens.GetToken(lineno, 1).CompareTo("data") == 0)
						{
							val[p].Model = "";
							lineno++;
							continue;
						}
						else if (Tokens.GetToken(lineno, 0).CompareTo("Serial") == 0)
						{
							val[p].SerialNumber = Tokens.GetToken(lineno, 1);
							error = "";
						}
					}
					AddError(error);
					lineno++;
					WaitForLine(lineno, line_timeout);
					error = "Expected line " + lineno.ToString() + " to contain \"<num> channels\" for port " + port.ToString() + "\n";
					// nchannels sets how many channel blocks follow; it stays 0 if this line does
					// not match.
					if (Tokens.NumTokens(lineno) == 2)
					{
						if (Tokens.GetToken(lineno, 1).CompareTo("channels") == 0)
						{
							nchannels = Convert.ToInt32(Tokens.GetToken(lineno, 0));
							error = "";
						}
					}
					AddError(error);
					lineno++;
					WaitForLine(lineno, line_timeout);
					error = "Expected line " + lineno.ToString() + " to contain \"Sampled every <num> seconds\" for port " + port.ToString() + "\n";
					if (Tokens.NumTokens(lineno) == 4)
					{
						if (Tokens.GetToken(lineno, 0).CompareTo("Sampled") == 0 &&
								Tokens.GetToken(lineno, 1).CompareTo("every") == 0 &&
								Tokens.GetToken(lineno, 3).CompareTo("seconds") == 0)
						{
							val[p].SamplePeriod = Convert.ToInt32(Tokens.GetToken(lineno, 2));
							error = "";
						}
					}
					AddError(error);
					lineno++;
					WaitForLine(lineno, line_timeout);
					error = "Expected line " + lineno.ToString() + " to contain \"Stored every <num> seconds\" for port " + port.ToString() + "\n";
					if (Tokens.NumTokens(lineno) == 4)
					{
						if (Tokens.GetToken(lineno, 0).CompareTo("Stored") == 0 &&
								Tokens.GetToken(lineno, 1).CompareTo("every") == 0 &&
								Tokens.GetToken(lineno, 3).CompareTo("seconds") == 0)
						{
							val[p].StorePeriod = Convert.ToInt32(Tokens.GetToken(lineno, 2));
							error = "";
						}
					}
					AddError(error);
					lineno++;
					WaitForLine(lineno, line_timeout);
					// The first date and time pair becomes LastTime and the second becomes
					// StartTime. The year is the two-digit value plus 2000. A combination DateTime
					// rejects is replaced by the fixed DateTime built in the catch, so it is not
					// queued as an error.
					error = "Expected line " + lineno.ToString() + " to contain \"MM/DD/YY\" for port " + port.ToString() + "\n";
					if (Tokens.NumTokens(lineno) == 1)
					{
						bytes_line = Tokens.GetToken(lineno, 0).Split('/');
						if (bytes_line.Length == 3)
						{
							int year = Convert.ToInt32(bytes_line[2]) + 2000;
							int month = Convert.ToInt32(bytes_line[0]);
							int day = Convert.ToInt32(bytes_line[1]);
							// The time line is consumed only when the date line matched. Its error
							// is queued inside and then cleared, so the outer AddError adds
							// nothing and each failure is reported once.
							lineno++;
							WaitForLine(lineno, line_timeout);
							error = "Expected line " + lineno.ToString() + " to contain \"HH:MM:SS\" for port " + port.ToString() + "\n";
							if (Tokens.NumTokens(lineno) == 1)
							{
								string[] bytes = Tokens.GetToken(lineno, 0).Split(':');
								if (bytes.Length == 3)
								{
									int hour = Convert.ToInt32(bytes[0]);
									int minute = Convert.ToInt32(bytes[1]);
									int second = Convert.ToInt32(bytes[2]);
									try
									{
										val[p].LastTime = new DateTime(year, month, day, hour, minute, second);
									}
									catch
									{
										val[p].LastTime = new DateTime(1111, 1, 1, 1, 1, 1);
									}
									error = "";
								}
							}
							AddError(error);
							error = "";
						}
					}
					AddError(error);
					lineno++;
					WaitForLine(lineno, line_timeout);
					error = "Expected line " + lineno.ToString() + " to contain \"MM/DD/YY\" for port " + port.ToString() + "\n";
					if (Tokens.NumTokens(lineno) == 1)
					{
						bytes_line = Tokens.GetToken(lineno, 0).Split('/');
						if (bytes_line.Length == 3)
						{
							int year = Convert.ToInt32(bytes_line[2]) + 2000;
							int month = Convert.ToInt32(bytes_line[0]);
							int day = Convert.ToInt32(bytes_line[1]);
							lineno++;
							WaitForLine(lineno, line_timeout);
							error = "Expected line " + lineno.ToString() + " to contain \"HH:MM:SS\" for port " + port.ToString() + "\n";
							if (Tokens.NumTokens(lineno) == 1)
							{
								string[] bytes = Tokens.GetToken(lineno, 0).Split(':');
								if (bytes.Length == 3)
								{
									int hour = Convert.ToInt32(bytes[0]);
									int minute = Convert.ToInt32(bytes[1]);
									int second = Convert.ToInt32(bytes[2]);
									try
									{
										val[p].StartTime = new DateTime(year, month, day, hour, minute, second);
									}
									catch
									{
										val[p].StartTime = new DateTime(1111, 1, 1, 1, 1, 1);
									}
									error = "";
								}
							}
							AddError(error);
							error = "";
						}
					}
					AddError(error);
					// After the start time, the cursor still points at its time line, so each
					// channel's first step is an increment. At loop end the cursor points at the
					// last units line.
					for (int c = 0; c < nchannels; c++)
					{
						int channel = 0;
						val[p].Channels.Add(new DeviceSensorChannelInfo());
						lineno++;
						WaitForLine(lineno, line_timeout);
						error = "Expected line " + lineno.ToString() + " to contain \"<num><type>\" for port " +
										port.ToString() + " channel " + c.ToString() + "\n";
						if (Tokens.NumTokens(lineno) == 1)
						{
							// Leading digits form the channel number and the rest is the type
							// letter, so "2H" gives channel 2, stored at index 1 as humidity. The
							// following lines of this channel write to the entry at this number,
							// not at c. When no digits are found the number stays 0, the line is
							// an error, and those writes go to index 0.
							string typeChannel = Tokens.GetToken(lineno, 0);
							int i;
							for (i = 0; i < typeChannel.Length; ++i)
							{
								if (!char.IsDigit(typeChannel[i]))
									break;
								channel *= 10;
								channel += Convert.ToInt32(typeChannel[i]) - Convert.ToInt32('0');
							}
							string type = typeChannel.Substring(i);
							if (type != null && type.CompareTo("") != 0 && channel > 0)
							{
								channel--;
								if (type.CompareTo("T") == 0)
									val[p].Channels[channel].ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE;
								else if (type.CompareTo("H") == 0)
									val[p].Channels[channel].ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY;
								else if (type.CompareTo("P") == 0)
									val[p].Channels[channel].ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_PRESSURE;
								else
									val[p].Channels[channel].ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_UNKNOWN;
								error = "";
							}
						}
						AddError(error);
						lineno++;
						WaitForLine(lineno, line_timeout);
						error = "Expected line " + lineno.ToString() + " to contain \"Model <num>\" for port " + port.ToString() + "\n";
						if (Tokens.NumTokens(lineno) >= 2)
						{
							if (Tokens.GetToken(lineno, 0).CompareTo("Model") == 0)
							{
								val[p].Model = "";
								// Model belongs to the port and is rewritten by each channel, so
								// the last channel's line wins. Each token after Model is appended
								// with a leading space, so "Model A B" gives " A B".
								for (int i = 1; i < Tokens.NumTokens(lineno); i++)
								{
									val[p].Model += " " + Tokens.GetToken(lineno, i);
								}
								error = "";
							}
						}
						AddError(error);
						lineno++;
						WaitForLine(lineno, line_timeout);
						error = "Expected line " + lineno.ToString() + " to contain \"<num> bits [un]signed\" for port " +
									port.ToString() + " channel " + c.ToString() + "\n";
						if (Tokens.NumTokens(lineno) == 3)
						{
							if (Tokens.GetToken(lineno, 1).CompareTo("bits") == 0 &&
									(Tokens.GetToken(lineno, 2).CompareTo("signed") == 0 ||
									 Tokens.GetToken(lineno, 2).CompareTo("unsigned") == 0))
							{
								val[p].Channels[channel].Bits = Convert.ToInt32(Tokens.GetToken(lineno, 0));
								if (Tokens.GetToken(lineno, 2).CompareTo("signed") == 0)
									val[p].Channels[channel].Signed = true;
								else
									val[p].Channels[channel].Signed = false;
								error = "";
							}
						}
						AddError(error);
						lineno++;
						WaitForLine(lineno, line_timeout);
						error = "Expected line " + lineno.ToString() + " to contain \"<hex> <float>\" for port " +
									port.ToString() + " channel " + c.ToString() + "\n";
						if (Tokens.NumTokens(lineno) == 2)
						{
							// Codes are hex. For a signed channel whose top bit is set, 2 to the
							// power Bits is subtracted: with 12 bits, FFF is 4095, bit 11 is set,
							// and 4095 minus 4096 gives -1.
							val[p].Channels[channel].MaxCode =
									Convert.ToInt32(Tokens.GetToken(lineno, 0), 16);
							if (val[p].Channels[channel].Signed == true &&
									(val[p].Channels[channel].MaxCode &
										(1 << (val[p].Channels[channel].Bits - 1))) != 0)
							{
								val[p].Channels[channel].MaxCode = -(1 << val[p].Channels[channel].Bits) + val[p].Channels[channel].MaxCode;
							}
							val[p].Channels[channel].MaxMeasurement =
									Convert.ToDouble(Tokens.GetToken(lineno, 1));
							error = "";
						}
						AddError(error);
						lineno++;
						WaitForLine(lineno, line_timeout);
						error = "Expected line " + lineno.ToString() + " to contain \"<hex> <float>\" for port " +
									port.ToString() + " channel " + c.ToString() + "\n";
						if (Tokens.NumTokens(lineno) == 2)
						{
							val[p].Channels[channel].MinCode =
									Convert.ToInt32(Tokens.GetToken(lineno, 0), 16);
							if (val[p].Channels[channel].Signed == true &&
									(val[p].Channels[channel].MinCode &
										(1 << (val[p].Channels[channel].Bits - 1))) != 0)
							{
								val[p].Channels[channel].MinCode = -(1 << val[p].Channels[channel].Bits) + val[p].Channels[channel].MinCode;
							}
							val[p].Channels[channel].MinMeasurement =
									Convert.ToDouble(Tokens.GetToken(lineno, 1));
							error = "";
						}
						AddError(error);
						lineno++;
						WaitForLine(lineno, line_timeout);
						error = "Expected line " + lineno.ToString() + " to contain \"<units>\" for port " +
									port.ToString() + " channel " + c.ToString() + "\n";
						if (Tokens.NumTokens(lineno) == 1)
						{
							val[p].Channels[channel].Units =
									Tokens.GetToken(lineno, 0);
							error = "";
						}
						AddError(error);
					}
					// The name line exists only when isNewFirmware returns true for the device
					// info; otherwise the port block ends with the last units line.
					if (this.isNewFirmware(info))
					{
						lineno++;
						WaitForLine(lineno, line_timeout);
						error = "Expected line " + lineno.ToString() + " to contain \"<name> name\" for port " + port.ToString() + "\n";
						if (Tokens.NumTokens(lineno) >= 1)
						{
							int i_name;
							// A line reading "Default ... name" leaves SensorName empty. Otherwise
							// the tokens before the final one are joined with single spaces, so
							// "Freezer A name" gives "Freezer A".
							int num_name_tokens = Tokens.NumTokens(lineno) - 1;

							val[p].SensorName = "";

							// Handle the case where there is no sensor set
							if (Tokens.GetToken(lineno, 0).Equals("Default") && Tokens.GetToken(lineno, num_name_tokens).Equals("name"))
							{
								error = "";
							}
							else
							{
								// The last token is the word "name" itself.
								for (i_name = 0; i_name < num_name_tokens; i_name++)
								{
									if (i_name > 0)
									{
										val[p].SensorName += " ";
									}

									val[p].SensorName += Tokens.GetToken(lineno, i_name);
								}

								error = "";
							}
						}
						AddError(error);
					}
					// Moves past the last line of this port, the name line or the last units line.
					lineno++;
				}
				CheckErrors();

				cache.Add(typeof(DeviceSensorInfoList), val);
			}
			catch (Exception e)
			{
				// A parse failure is swallowed and the partly filled list is returned uncached;
				// any other exception is logged and rethrown.
				if (e.GetType() != typeof(DeviceComParseException))
				{
					Debug.log("Unexpected exception caught: "
							+ e.Message
							+ Environment.NewLine
							+ e.StackTrace);
					throw;
				}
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
			return val;
		}
		/// <summary>
		/// Sends N, the port character, at most 26 ASCII bytes of the name, a newline and a zero
		/// byte, then waits for the first reply line. A 30-character name is cut to 26 bytes,
		/// making a 30-byte command, and Encoding.ASCII turns characters outside ASCII into '?'.
		/// The returned object is the device info, and every exception is logged and rethrown.
		/// </summary>
		public DeviceDownloadInfo Update(BranoRaStream stream, Cache<Type, DeviceDownloadInfo> cache, char sensorPort, string sensorName)
		{
			DeviceInfo info = null;
			DeviceComVersion2DeviceInfo deviceInfo = new DeviceComVersion2DeviceInfo(Device);
			// Device info is fetched before Stream is set and outside the try, so its failures
			// reach the caller without this method's logging or End call.
			info = (DeviceInfo)deviceInfo.Download(stream, cache);
			Stream = stream;
			try
			{
				int line_timeout = 5000;
				byte[] sensorName_bytes = System.Text.Encoding.ASCII.GetBytes(sensorName);
				int numBytes = sensorName_bytes.Length < 26 ? sensorName_bytes.Length : 26;
				byte[] command_bytes = new byte[numBytes + 4];
				command_bytes[0] = Convert.ToByte('N');
				command_bytes[1] = Convert.ToByte(sensorPort);
				Array.Copy(sensorName_bytes, 0, command_bytes, 2, numBytes);
				command_bytes[numBytes + 2] = Convert.ToByte('\n');
				command_bytes[numBytes + 3] = Convert.ToByte('\0');
				Start(command_bytes, command_bytes.Length);
				WaitForLine(0, line_timeout);
				string response = Tokens.GetToken(0, 0);
				return info;
			}
			catch (Exception e)
			{
				Debug.log("Unexpected exception caught: "
							+ e.Message
							+ Environment.NewLine
							+ e.StackTrace);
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
		}
	}
}
