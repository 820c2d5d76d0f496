/*
 * Reads the alarm settings into a DeviceAlarmInfo by sending the single-letter command A and
 * parsing the reply line by line. Device info and the sensor list are fetched first, possibly from
 * the shared cache. Their port and channel counts drive the loops, and each alarm channel takes
 * its ChannelType from the sensor list. Mismatched lines are queued with AddError, and Known
 * becomes true only after CheckErrors passes.
 */
using System;

namespace BranoRa
{
	public class DeviceComVersion2AlarmInfo : DeviceComVersion2Info
	{
		public DeviceComVersion2AlarmInfo(DeviceComVersion2 device)
			: base(device)
		{
		}
		public override DeviceDownloadInfo Download(BranoRaStream stream, Cache<Type, DeviceDownloadInfo> cache)
		{
			DeviceAlarmInfo val = null;
			Stream = stream;
			try
			{
				// Each nested download ends its own exchange in its finally block, so both finish
				// before the A command starts.
				DeviceComVersion2DeviceInfo device_info = new DeviceComVersion2DeviceInfo(Device);
				DeviceInfo info = (DeviceInfo)device_info.Download(stream, cache);
				DeviceComVersion2SensorInfo sensor_info = new DeviceComVersion2SensorInfo(Device);
				DeviceSensorInfoList sensors = (DeviceSensorInfoList)sensor_info.Download(stream, cache);
				int line_timeout = 5000;
				string error;
				val = new DeviceAlarmInfo();
				byte[] command_bytes = new byte[2];
				command_bytes[0] = Convert.ToByte('A');
				command_bytes[1] = Convert.ToByte('\n');
				Start(command_bytes, command_bytes.Length);
				int lineno = 0;
				WaitForTimeout(line_timeout);
				WaitForLine(lineno, 0);
				error = "Expected line " + lineno.ToString() + " to contain \"AC alarm\"\n";
				if (Tokens.NumTokens(lineno) == 3 &&
						Tokens.GetToken(lineno, 0) == "AC" &&
						Tokens.GetToken(lineno, 1) == "alarm" &&
						(Tokens.GetToken(lineno, 2) == "enabled" ||
							Tokens.GetToken(lineno, 2) == "disabled"))
				{
					if (Tokens.GetToken(lineno, 2) == "enabled")
						val.AC_Enabled = true;
					else
						val.AC_Enabled = false;
					error = "";
				}
				AddError(error);
				lineno++;
				for (int i = 0; i < info.NumPorts; i++)
				{
					DeviceAlarmInfo.SensorData sensordata = new DeviceAlarmInfo.SensorData();
					WaitForLine(lineno, 0);
					// Port headers count from 1, so "Port 2:" is expected while i is 1. A port
					// whose header fails gets no SensorData entry, so SensorDataList can hold
					// fewer than NumPorts items.
					if (Tokens.NumTokens(lineno) >= 3 &&
							Tokens.GetToken(lineno, 0) == "Port" &&
							Tokens.GetToken(lineno, 1) == (i + 1).ToString() + ":")
					{
						if (Tokens.NumTokens(lineno) == 4 &&
								Tokens.GetToken(lineno, 2) == "No" &&
								Tokens.GetToken(lineno, 3) == "data")
						{
							sensordata.SetNoData();
							lineno++;
						}
						else if (Tokens.NumTokens(lineno) == 3 &&
								Tokens.GetToken(lineno, 2) == "Disabled")
						{
							sensordata.SetDisabled();
							lineno++;
						}
						else
						{
							uint ulNum;
							if (Tokens.NumTokens(lineno) == 7 &&
									Tokens.GetToken(lineno, 2) == "close" &&
									Tokens.GetToken(lineno, 3) == "relay" &&
									Tokens.GetToken(lineno, 4) == "for" &&
									uint.TryParse(Tokens.GetToken(lineno, 5), out ulNum) &&
									Tokens.GetToken(lineno, 6) == "seconds")
							{
								sensordata.SetEnabled();
								sensordata.RelayLength = ulNum;
								lineno++;
								bool foundChannel = false;
								for (int c = 0; c < info.NumChannels; c++)
								{
									DeviceAlarmInfo.ChannelData channelData = null;
									// A channel spans two lines, the upper limit and then the
									// lower limit, so the wait covers lineno + 1.
									WaitForLine(lineno + 1, 0);
									uint channel;
									float uplimit;
									uint duration_up;
									float downlimit;
									uint duration_down;
									// Limits are found by counting back from the last token, so
									// the words before "<" may vary. For example, "Channel 1:
									// Temperature < 30.5 for 60 seconds" has 8 tokens, index 3 is
									// "<", and channel 1 comes from "1:" with its last character
									// cut off.
									if (Tokens.NumTokens(lineno) >= 8 &&
										Tokens.GetToken(lineno, 0) == "Channel" &&
										Tokens.GetToken(lineno, 1).Length > 1 &&
										uint.TryParse(Tokens.GetToken(lineno, 1).Substring(0, Tokens.GetToken(lineno, 1).Length - 1), out channel) &&
										Tokens.GetToken(lineno, Tokens.NumTokens(lineno) - 5) == "<" &&
										float.TryParse(Tokens.GetToken(lineno, Tokens.NumTokens(lineno) - 4), out uplimit) &&
										Tokens.GetToken(lineno, Tokens.NumTokens(lineno) - 3) == "for" &&
										uint.TryParse(Tokens.GetToken(lineno, Tokens.NumTokens(lineno) - 2), out duration_up) &&
										Tokens.GetToken(lineno, Tokens.NumTokens(lineno) - 1) == "seconds" &&
										Tokens.NumTokens(lineno + 1) >= 6 &&
										Tokens.GetToken(lineno + 1, Tokens.NumTokens(lineno + 1) - 5) == ">" &&
										float.TryParse(Tokens.GetToken(lineno + 1, Tokens.NumTokens(lineno + 1) - 4), out downlimit) &&
										Tokens.GetToken(lineno + 1, Tokens.NumTokens(lineno + 1) - 3) == "for" &&
										uint.TryParse(Tokens.GetToken(lineno + 1, Tokens.NumTokens(lineno + 1) - 2), out duration_down) &&
										Tokens.GetToken(lineno + 1, Tokens.NumTokens(lineno + 1) - 1) == "seconds")
									{
										foundChannel = true;
										channelData = new DeviceAlarmInfo.ChannelData();
										// The channel number read from the line, not c, picks the
										// sensor channel whose type is copied.
										channelData.SetData(sensors[i].Channels[(int)channel - 1].ChannelType, uplimit, duration_up, downlimit, duration_down);
										lineno += 2;
									}
									// A channel that failed adds null, which keeps list positions
									// equal to c, and leaves lineno unchanged so the next channel
									// retries the same lines. Only a port where no channel matched
									// is reported.
									sensordata.ChannelDataList.Add(channelData);
								}
								if (!foundChannel)
									AddError("Unable to parse channel information");
							}
							else
							{
								AddError("Unable to parse sensor information");
							}
						}
						val.SensorDataList.Add(sensordata);
					}
					else
						AddError("Unable to parse sensor number information");
				}
				CheckErrors();
				val.Known = true;
			}
			catch (Exception e)
			{
				// Because of the exact type test, a parse failure is swallowed and val is returned
				// without Known set to true; any other exception is logged and rethrown.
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
	}
}
