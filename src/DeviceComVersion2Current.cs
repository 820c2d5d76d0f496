/*
 * Reads the current measurements with the single-letter command T, whose reply is one
 * comma-separated line. That line holds a time token, then one sample per port and channel, then
 * one alarm letter per port and channel, then one battery letter. Device info is fetched first
 * because its port and channel counts fix the token positions and its firmware version selects a
 * Fahrenheit adjustment. Values go through dev.GetValue and dev.SetValue, so the alarm pass
 * updates the same objects the sample pass filled.
 */
using System;
using System.Linq;

namespace BranoRa
{
	/// <summary>
	/// This class encapsulates the ability to download the current temperature, humidity,
	/// and battery status from a TV-2 device.
	/// </summary>
	public class DeviceComVersion2Current : DeviceComVersion2Info
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="DeviceComVersion2Current"/> class.
		/// </summary>
		/// <param name="device">The device to which this object belongs.</param>
		public DeviceComVersion2Current(DeviceComVersion2 device)
			: base(device)
		{
		}
		/// <summary>
		/// This method downloads the current temperature, humidity, and battery status from
		/// the TV-2 device.
		/// </summary>
		/// <param name="stream">The BranoRaStream to use.</param>
		/// <param name="cache">The cached items for the BranoRaStream.</param>
		/// <returns>The DeviceCurrent object containing the device's current measurements.</returns>
		public override DeviceDownloadInfo Download(BranoRaStream stream, Cache<Type, DeviceDownloadInfo> cache)
		{
			DeviceCurrent dev = null;
			Stream = stream;
			try
			{
				int line_timeout = 5000;
				dev = new DeviceCurrent();
				String error, number;
				byte[] command_bytes = new byte[2];
				command_bytes[0] = Convert.ToByte('T');
				command_bytes[1] = Convert.ToByte('\n');
				DeviceComVersion2DeviceInfo device_info = new DeviceComVersion2DeviceInfo(Device);
				DeviceInfo info = (DeviceInfo)device_info.Download(stream, cache);
				Start(command_bytes, command_bytes.Length);
				WaitForLine(0, line_timeout);
				int token = 0;
				// With 2 ports of 2 channels the line holds 10 tokens: index 0 is the time, 1 to 4
				// are samples, 5 to 8 are alarm states and 9 is the battery, each group in
				// port-major order.
				string[] tokens = Tokens.GetLine(0).Split(',');
				if (tokens.Count() <= token || tokens[token].Length < 1 || tokens[token][0] != 'T')
				{
					AddError("Expected the first character to be 'T'\n");
					// CheckErrors is called at once so a missing or malformed first token stops
					// the parse before Substring reads it.
					CheckErrors();
				}
				number = tokens[token].Substring(1);
				error = "Unable to parse time from string" + number + "\n";
				// The digits after T are read two at a time as year after 2000, month, day, hour,
				// minute and second. A short string or an invalid value leaves Clock unset and the
				// error queued.
				if (number.Length >= 12)
				{
					try
					{
						dev.Clock = new DateTime(2000 + Convert.ToInt32(number.Substring(0, 2)),
										Convert.ToInt32(number.Substring(2, 2)),
										Convert.ToInt32(number.Substring(4, 2)),
										Convert.ToInt32(number.Substring(6, 2)),
										Convert.ToInt32(number.Substring(8, 2)),
										Convert.ToInt32(number.Substring(10, 2)));
						error = "";
					}
					catch
					{
					}
				}
				token++;
				AddError(error);
				for (int p = 0; p < info.NumPorts; p++)
				{
					for (int c = 0; c < info.NumChannels; c++)
					{
						if (!(tokens.Count() > token))
						{
							AddError("Stopped getting data instead of sample for port " +
											p.ToString() + " channel " + c.ToString() + "\n");
							CheckErrors();
						}
						number = tokens[token].Trim();
						// An empty token skips this channel but still advances token, so later
						// positions stay aligned.
						if (number.Length > 0)
						{
							DeviceCurrentValue val = dev.GetValue(p, c);
							if (val == null)
								val = new DeviceCurrentValue();
							bool isFahrenheit = false;
							val.ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_UNKNOWN;
							// Unit suffixes are stripped before parsing: % means humidity, a
							// double quote or h means pressure, and ^F or ^C means temperature.
							// With no suffix the whole string is parsed and the type stays
							// unknown. The length guard keeps the two-character Substring off a
							// one-character token.
							if (number.Substring(number.Length - 1) == "%")
							{
								val.ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY;
								number = number.Substring(0, number.Length - 1).Trim();
							}
							else if (number.Substring(number.Length - 1) == "\"")
							{
								val.ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_PRESSURE;
								number = number.Substring(0, number.Length - 1).Trim();
							}
							else if (number.Substring(number.Length - 1) == "h")
							{
								val.ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_PRESSURE;
								number = number.Substring(0, number.Length - 1).Trim();
							}
							else if (number.Length > 1)
							{
								if (number.Substring(number.Length - 2) == "^F")
								{
									isFahrenheit = true;
									val.ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE;
									number = number.Substring(0, number.Length - 2).Trim();
								}
								else if (number.Substring(number.Length - 2) == "^C")
								{
									val.ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE;
									number = number.Substring(0, number.Length - 2).Trim();
								}
							}
							if (number.Length == 0)
							{
								AddError("Expected a value string with non-zero length for port " + p.ToString() +
												" channel " + c.ToString() + "\n");
							}
							else
							{
								try
								{
									val.Value = Convert.ToDouble(number);
									if (isFahrenheit)
									{
										// For firmware 2.2.x with x up to 17, or 2.3.0, 32 is
										// added before conversion to Celsius. For example,
										// "2.2.9G" drops its trailing G and 9 is at most 17, so a
										// reading of 40 becomes 72 first. A version that does not
										// split into three numbers skips the adjustment.
										string[] versionBits = info.FirmwareVersion.Trim().Split('.');
										if (versionBits.Count() == 3)
										{
											try
											{
												int majorVersion = Convert.ToInt32(versionBits[0]);
												int minorVersion = Convert.ToInt32(versionBits[1]);
												if (versionBits[2][versionBits[2].Length - 1] == 'G')
													versionBits[2] = versionBits[2].Substring(0, versionBits[2].Length - 1);
												int commitVersion = Convert.ToInt32(versionBits[2]);
												if (majorVersion == 2 && (minorVersion == 2 && commitVersion <= 17 || minorVersion == 3 && commitVersion <= 0))
												{
													val.Value += 32;
												}
											}
											catch { }
										}
										val.Value = Temperature.FahrenheitToCelsius(val.Value);
									}
								}
								catch (Exception e)
								{
									AddError("Unable to parse value from string " + number + ": " + e.Message + "\n");
								}
							}
							dev.SetValue(p, c, val);
						}
						token++;
					}
				}
				for (int p = 0; p < info.NumPorts; p++)
				{
					for (int c = 0; c < info.NumChannels; c++)
					{
						if (!(tokens.Count() > token))
						{
							AddError("Stopped getting data instead of alarm state for port " +
											p.ToString() + " channel " + c.ToString() + "\n");
							CheckErrors();
						}
						number = tokens[token].Trim();
						if (number.Length > 0)
						{
							DeviceCurrentValue val = dev.GetValue(p, c);
							if (val == null)
								val = new DeviceCurrentValue();
							// Each alarm token must be one letter: L for low, H for high, N for
							// neither. Anything else is queued as an error, and an empty token
							// leaves the alarm unset.
							error = "Unable to parse alarm state from string " + number + " for port " + p.ToString() + " channel " + c.ToString() + "\n";
							if (number.Length != 1)
								AddError(error);
							else if (number == "L")
								val.Alarm = AlarmLimit.LOW;
							else if (number == "H")
								val.Alarm = AlarmLimit.HIGH;
							else if (number == "N")
								val.Alarm = AlarmLimit.NEITHER;
							else
								AddError(error);
							dev.SetValue(p, c, val);
						}
						token++;
					}
				}
				if (!(tokens.Count() > token))
				{
					AddError("Stopped getting data instead of battery state\n");
					CheckErrors();
				}
				number = tokens[token].Trim();
				// The battery token accepts only G or L; an empty token leaves Battery unset.
				if (number.Length > 0)
				{
					error = "Unable to parse battery state from string " + number + "\n";
					if (number.Length != 1)
						AddError(error);
					else if (number == "G")
						dev.Battery = DeviceCurrent.BatteryState.GOOD;
					else if (number == "L")
						dev.Battery = DeviceCurrent.BatteryState.LOW;
					else
						AddError(error);
				}
				token++;
				CheckErrors();
			}
			catch (Exception e)
			{
				// A parse failure is swallowed and dev is returned as far as it was filled; any
				// other exception is logged and rethrown.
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
					// End runs whether or not parsing succeeded, and an exception from it is only
					// logged.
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
			return dev;
		}
	}
}
