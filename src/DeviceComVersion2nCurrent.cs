/*
 * Reads a device's current readings: it first downloads device info to learn the port and channel
 * counts, sends the single-byte 'T' command, and gathers reply lines until one complete
 * comma-separated record has arrived. The record is parsed in a fixed order: a timestamp, one
 * value per port and channel, one alarm code per port and channel, then a battery flag. Unit
 * suffixes on values set the channel type, and Fahrenheit readings are converted to Celsius. A
 * DeviceComParseException stops parsing but the partly filled result is still returned, while any
 * other exception is logged and rethrown.
 */
using System;
using System.Linq;

namespace BranoRa
{
    public class DeviceComVersion2nCurrent : DeviceComVersion2nInfo
    {
        public DeviceComVersion2nCurrent(DeviceComVersion2n device) : base(device)
        { 
        }

        /// <summary>
        /// Returns the DeviceCurrent built below; because parse exceptions are swallowed by the
        /// catch, callers can receive an object in which only some ports and channels were set.
        /// </summary>
        public override DeviceDownloadInfo Download(BranoRaStream stream, Cache<Type, DeviceDownloadInfo> cache)
        {
            DeviceCurrent current = null;

            // Stream is assigned before the try so that the finally block can reach it to close
            // the socket.
            Stream = stream;

            try
            {
                byte[] cmnd = new byte[1];
                int timeout = 3000;  // should increase if we get timeout errors

                DeviceInfo info;
                string token;

                current = new DeviceCurrent();

                // Get info about how many channels we have
                cmnd[0] = Convert.ToByte('T');

                DeviceComVersion2nDeviceInfo command = new DeviceComVersion2nDeviceInfo(Device, -1);
                // The port and channel counts must be known before the 'T' reply can be read,
                // since they fix how many fields the record holds; this sub-command runs before
                // this method opens its own socket.
                info = (DeviceInfo)command.Download(stream, cache);

                // Only a stream whose exact runtime type is BranoRaIPPortStream passes this
                // GetType test, so a subclass would get no socket opened here or closed in the
                // finally block.
                if (stream.GetType() == typeof(BranoRaIPPortStream)) ((BranoRaIPPortStream)Stream).OpenSocket();
                Start(cmnd, 1);
                int current_line = 0;
                string response = "";
                int num_commas = 0;
                // starting_index marks how much of response has already been scanned, so commas in
                // earlier lines are counted only once as new lines are appended.
                int starting_index = 0;
                
                // Make sure we receive all data for all channels and ports.  Format is 
                // T<timestamp>,<port1><range1><value1>,<port1><range2><value2>,...,<port2><range1><value1>,...,<port1>,...<port2>.../n
                while (true)
                {
                    WaitForLine(current_line, timeout);
                    // Lines are trimmed and joined with no separator, so a record that the device
                    // splits across several lines is rebuilt as one string.
                    response += Tokens.GetLine(current_line++).Trim();
                    while (starting_index < response.Length)
                    {
                        if (response[starting_index] == ',') num_commas++;
                        starting_index++;
                    }
                    // Example: with 2 ports and 2 channels the record has 1 timestamp + 4 values +
                    // 4 alarms + 1 battery = 10 fields, so 9 commas are needed; requiring the last
                    // character not to be a comma waits until text of the final field has arrived.
                    if ((num_commas >= 1 + (2 * info.NumPorts * info.NumChannels)) && starting_index > 0 && response[starting_index - 1] != ',') break;
                }
                // index walks the split fields in order; every loop below advances it once per
                // port and channel even for an empty token, which keeps the value, alarm and
                // battery sections aligned.
                int index = 0;
                string[] values = response.Split(new char[] { ',' });
                if (values.Count() < (1 + (2 * info.NumPorts * info.NumChannels))) throw new Exception("Token count doesn't match delimiters detected.");

                // First token is T<timestamp>
                if ((values[index].Length < 1) || (values[index][0] != 'T'))
                {
                    AddError("Expected the first character to be 'T'\n");
                    CheckErrors();
                }
                // The text after 'T' is read as two-digit year, month, day, hour, minute and
                // second, with 2000 added to the year; the error message is cleared only if the
                // DateTime is built, so a string shorter than 12 characters or an out-of-range
                // part such as month 13 leaves it set.
                string timestamp = values[index++].Substring(1);
                string error = "Unable to parse time from string" + timestamp + "\n";
                if (timestamp.Length >= 12)
                {
                    try
                    {
                        current.Clock = new DateTime(2000 + Convert.ToInt32(timestamp.Substring(0, 2)), Convert.ToInt32(timestamp.Substring(2, 2)), Convert.ToInt32(timestamp.Substring(4, 2)), Convert.ToInt32(timestamp.Substring(6, 2)), Convert.ToInt32(timestamp.Substring(8, 2)), Convert.ToInt32(timestamp.Substring(10, 2)));
                        error = "";
                    }
                    catch
                    {
                    }
                }
                // AddError is called on both paths; when the time parsed, the message passed is
                // empty.
                AddError(error);

                // Next X tokens are port/value pairs
                for (int port = 0; port < info.NumPorts; port++)
                {
                    for (int channel = 0; channel < info.NumChannels; channel++)
                    {
                        // An empty token stores nothing for that port and channel.
                        token = values[index].Trim();
                        if (token.Length > 0)
                        {
                            // An entry already held for this port and channel is reused, so the
                            // alarm loop below can add to the value parsed here.
                            DeviceCurrentValue current_value = current.GetValue(port, channel);
                            if (current_value == null) current_value = new DeviceCurrentValue();
                            bool convert_to_celsius = false;
                            // Each recognised suffix sets the type and is stripped before the
                            // numeric parse; for example "55%" becomes humidity 55 and "29.9\""
                            // becomes pressure 29.9, while a token with no suffix stays unknown.
                            current_value.ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_UNKNOWN;
                            if (token.Substring(token.Length - 1) == "%")
                            {
                                current_value.ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY;
                                token = token.Substring(0, token.Length - 1).Trim();
                            }
                            if (token.EndsWith("\""))
                            {
                                current_value.ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_PRESSURE;
                                token = token.Substring(0, token.Length - 1).Trim();
                            }
                            // The temperature suffixes are only looked for when the token does not
                            // end in 'h', and the two-character forms ^F and ^C are tested before
                            // a bare F or C.
                            if (token.EndsWith("h"))
                            {
                                current_value.ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_PRESSURE;
                                token = token.Substring(0, token.Length - 1).Trim();
                            }
                            else if (token.Length > 1)
                            {
                                // The length guard keeps Substring(token.Length - 2) from running
                                // on a one-character token.
                                if (token.Substring(token.Length - 2) == "^F")
                                {
                                    convert_to_celsius = true;
                                    current_value.ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE;
                                    token = token.Substring(0, token.Length - 2).Trim();
                                }
                                else if (token.Substring(token.Length - 2) == "^C")
                                {
                                    current_value.ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE;
                                    token = token.Substring(0, token.Length - 2).Trim();
                                }
                                else if (token.Substring(token.Length - 1) == "F")
                                {
                                    convert_to_celsius = true;
                                    current_value.ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE;
                                    token = token.Substring(0, token.Length - 1).Trim();
                                }
                                else if (token.Substring(token.Length - 1) == "C")
                                {
                                    current_value.ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE;
                                    token = token.Substring(0, token.Length - 1).Trim();
                                }
                            }
                            // A token that held only a suffix is empty at this point and is
                            // reported rather than parsed.
                            if (token.Length == 0) AddError("Expected a value string with non-zero length for port " + port.ToString() + " channel " + channel.ToString() + "\n");
                            else
                            {
                                try
                                {
                                    current_value.Value = Convert.ToDouble(token);
                                    if (convert_to_celsius)
                                    {
                                        // The firmware version is split as major.minor.build with
                                        // an optional trailing 'G' on the build; a version not in
                                        // three parts, or parts that fail to convert, make the
                                        // empty catch skip the adjustment.
                                        string[] versions = info.FirmwareVersion.Trim().Split(new char[] { '.' });
                                        if (versions.Count() == 3)
                                        {
                                            try
                                            {
                                                int major = Convert.ToInt32(versions[0]);
                                                int minor = Convert.ToInt32(versions[1]);
                                                if (versions[2][versions[2].Length - 1] == 'G') versions[2] = versions[2].Substring(0, versions[2].Length - 1);
                                                int build = Convert.ToInt32(versions[2]);
                                                // Adds 32 before conversion for firmware 2.2 with
                                                // build up to 17, or any major with minor 3 and
                                                // build 0 or less; for example firmware "2.2.15G"
                                                // with token "40F" yields 72 before conversion,
                                                // while "2.2.18" leaves 40.
                                                if ((major == 2) && (minor == 2) && (build <= 17)) current_value.Value += 32.0;
                                                else if ((minor == 3) && (build <= 0)) current_value.Value += 32.0;
                                            }
                                            catch
                                            {

                                            }
                                        }
                                        current_value.Value = Temperature.FahrenheitToCelsius(current_value.Value);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A failed number parse is reported with the token and the
                                    // exception text, and the entry is still stored below with its
                                    // channel type set.
                                    AddError("Unable to parse value from string " + token + ": " + e.Message + "\n");
                                }
                            }
                            current.SetValue(port, channel, current_value);
                        }
                        index++;
                    }
                }

                // Next X tokens are alarm codes
                for (int port = 0; port < info.NumPorts; port++)
                {
                    for (int channel = 0; channel < info.NumChannels; channel++)
                    {
                        // Alarm codes follow the values in the same port-then-channel order; only
                        // the single letters L, H and N are accepted and any other token,
                        // including longer ones, is reported.
                        token = values[index].Trim();
                        if (token.Length > 0)
                        {
                            DeviceCurrentValue current_value = current.GetValue(port, channel);
                            if (current_value == null) current_value = new DeviceCurrentValue();
                            error = "Unable to parse alarm state from string " + token + " for port " + port.ToString() + " channel " + channel.ToString() + "\n";
                            if (token.Length != 1) AddError(error);
                            else if (token == "L") current_value.Alarm = AlarmLimit.LOW;
                            else if (token == "H") current_value.Alarm = AlarmLimit.HIGH;
                            else if (token == "N") current_value.Alarm = AlarmLimit.NEITHER;
                            else AddError(error);
                            current.SetValue(port, channel, current_value);
                        }
                        index++;
                    }
                }

                // next token is a battery token
                token = values[index].Trim();
                if (token.Length > 0)
                {
                    error = "Unable to parse battery state from string " + token + "\n";
                    if (token.Length != 1) AddError(error);
                    else if (token == "G") current.Battery = DeviceCurrent.BatteryState.GOOD;
                    else if (token == "L") current.Battery = DeviceCurrent.BatteryState.LOW;
                    else AddError(error);
                }
                index++;

                CheckErrors();
            }
            catch (Exception e)
            {
                // The test compares exact types, so only a DeviceComParseException itself is
                // swallowed and the partial result returned; a subclass of it or any other
                // exception is logged and rethrown.
                if (e.GetType() != typeof(DeviceComParseException))
                {
                    Debug.log("Unexpected exception caught: " + e.Message + System.Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
            finally
            {
                // End and the socket close sit in separate try blocks so that a failure in one
                // still lets the other run, and neither failure escapes from the finally block.
                try
                {
                    End();
                }
                catch (Exception e)
                {
                    Debug.log("Unexpected exception caught: " + e.Message + System.Environment.NewLine + e.StackTrace);
                }
                try
                {
                    if (Stream.GetType() == typeof(BranoRaIPPortStream)) ((BranoRaIPPortStream)Stream).CloseSocket();
                }
                catch (Exception e)
                {
                    Debug.log("Unexpected exception caught: " + e.Message + System.Environment.NewLine + e.StackTrace);
                }
            }
            return current;
        }
    }
}
