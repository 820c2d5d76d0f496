 using System;
 using System.IO;
 using System.Text;
 using System.Net.Sockets;
 using System.Diagnostics;
 
 namespace BranoRa
 {
 	/**
 	 * Specialization of DeviceComVersion2nInfo to detect and decode
 	 * configuration information for sensors connected to v2n devices
 	 */
    public class DeviceComVersion2nSensorInfo : DeviceComVersion2nInfo
    {
    	/**
    	 * Constructor
    	 * 
    	 * \param device \b DeviceComVersion2n that contains this communication handler
    	 */
        public DeviceComVersion2nSensorInfo(DeviceComVersion2n device)
        : base(device)
        {
        }
        
        /**
         * Gets the sensor information associated with the given BranoRaStream
         * This is the main method for this class, it will trigger the exchange required to 
         * get the sensor configuration and then parse and validate the response from the device.  This function 
         * should be called once for these combinations of BranoRaStream and DeviceType (e.g. a single sensor
         * configuration is only retrieved once for a COM port, but will be retrieved again for that port if 
         * a USB or an IP connection is involved)
         * 
         * \param stream (\b BranoRaStream) A successfully open stream to communicate with the device
         * \param cache (Cache) A container to allow data to be shared between requests for the 
         * the same BranoRaStream/Device pair.  This allows, for example, requests for Device information and 
         * Sensor information to both contain the Device information at some point in their execution, but 
         * only have to perform the query once
         */
        public override DeviceDownloadInfo Download(BranoRaStream stream, Cache<Type, DeviceDownloadInfo> cache)
        {
        	// Null when parsing stops on a DeviceComParseException before the list is built; a
        	// caller must handle a null return.
        	DeviceSensorInfoList list = null;						// The information we will be returning
			DeviceInfo deviceInfo = null;
			
        	Stream = stream;
            try
            {
                DeviceDownloadInfo info;
                // Cached results are shared by type, so a second call for the same stream/device
                // pair sends no '?' request at all.
                if (cache.TryGetValue(typeof(DeviceSensorInfoList), out info))
				{	// Determine if this information has already been retrieved
					return (DeviceSensorInfoList)info;						// The device information was already retrieved, so return it
				}
				
				// Device information is needed first because NumPorts sizes the port array and
				// isNewFirmware decides whether a sensor name line follows each channel block.
				DeviceComVersion2nDeviceInfo cDevInfo = new DeviceComVersion2nDeviceInfo(Device, -1);
				deviceInfo = (DeviceInfo)cDevInfo.Download(stream, cache);
				
				// The device-info download above closes an IP socket in its own cleanup, so it has
				// to be opened again before this request.
				if (stream.GetType() == typeof(BranoRaIPPortStream)) ((BranoRaIPPortStream)Stream).OpenSocket();          //need to re-open the socket
                int timeout = 3000;
                string s;
                
                byte[] req = new byte[1];		// Send the command bytes
                req[0] = Convert.ToByte('?');
                
                list = new DeviceSensorInfoList();
                // The array holds one slot per port; every slot is filled below, including ports
                // that report "No data".
                list.SensorInfo = new DeviceSensorInfo[deviceInfo.NumPorts];
				
                Start(req, 1);
                
                int lineIndex = 0;
        		// Tokens grows as the reply arrives, so each line is awaited with WaitForLine
        		// before it is read, and this count is not used for bounds.
        		int lineCount = Tokens.NumLines();
        		int port = 0;
        		while (port < deviceInfo.NumPorts)
        		{	// Until we've parsed the sensor information for every port 
        			// Regex: "Port: ([0-9]+)[ ]*"
        			int reported_port = port;
        			int nchannels = 0;
        			
					list[port] = new DeviceSensorInfo();		// Add new port information space to the list
					
					// Port Number
					WaitForLine(lineIndex, timeout);
					s = "Expected line " + lineIndex.ToString() + " to contain \"<port number>\" for port "
						+ port.ToString() + "\n";
					// A mismatch does not stop parsing: the message is queued with AddError and
					// lineIndex still advances, so one bad line shifts every later field but is
					// reported together at CheckErrors.
					if (Tokens.NumTokens(lineIndex) == 1)
					{	// Port number is on a new line
						// reported_port is the number the device reports and is used only in messages; the
						// slot written is still the loop counter port.
						reported_port = Convert.ToInt32(Tokens.GetToken(lineIndex, 0));
						s = "";
					}
					AddError(s);
					lineIndex ++;
					// Regex: "Port [1-4]:Model ([a-Z-0-9])+[ ]*"
					// Regex: "Port [1-4]:No data[ ]*"
					WaitForLine(lineIndex, timeout);
					s = "Expected line " + lineIndex.ToString() + " to contain \"No data\" or \"Model <string>\" for port "
						+ reported_port.ToString() + "\n";
					if (Tokens.NumTokens(lineIndex) >= 2)
					{
						// A "No data" port has just two lines (number and status), so the rest of
						// the block is skipped and no channel, period or time lines are consumed.
						if (Tokens.GetToken(lineIndex, 0).CompareTo("No") == 0 && Tokens.GetToken(lineIndex, 1).CompareTo("data") == 0)
						{
							list[port].Model = "";											// Set the model name
							lineIndex ++;
							port ++;
							continue;
						}
						else if (Tokens.GetToken(lineIndex, 0).CompareTo("Model") == 0)
						{	// Model is on the same line
							list[port].Model = "";											// Set the model name
							// Each model word is prefixed by a space, so "Model AB 12" gives " AB
							// 12" with a leading space.
							for (int j = 1; j < Tokens.NumTokens(lineIndex); j ++) list[port].Model += " " + Tokens.GetToken(lineIndex, j);
							s = "";
						}
					}
					AddError(s);
					lineIndex ++;
					// Regex: "Port [1-4]:Serial ([a-Z-0-9])+[ ]*"
					WaitForLine(lineIndex, timeout);
					s = "Expected line " + lineIndex.ToString() + " to contain \"Model <string>\" for port "
						+ reported_port.ToString() + "\n";
					if (Tokens.NumTokens(lineIndex) == 2)
					{
						if (Tokens.GetToken(lineIndex, 0).CompareTo("Serial") == 0)
						{	// Serial number line
							list[port].SerialNumber = Tokens.GetToken(lineIndex, 1);					// Set the serial number
							s = "";
						}
					}
					AddError(s);
					lineIndex ++;
					// Regex: "Port [1-4]:[ ]+[1-9] channels[#]*"
					WaitForLine(lineIndex, timeout);
					s = "Expected line " + lineIndex.ToString() + " to contain \"<num> channels\" for port "
						+ reported_port.ToString() + "\n";
					if (Tokens.NumTokens(lineIndex) == 2)
					{
						if (Tokens.GetToken(lineIndex, 1).CompareTo("channels") == 0)
						{	// This line is correct and has been parsed
							// nchannels sets how many calibration blocks and how many channel
							// description blocks are read later; a parse failure leaves it 0 and
							// both loops are skipped.
							nchannels = Convert.ToInt32(Tokens.GetToken(lineIndex, 0));
							s = "";
						}
					}
					AddError(s);
					lineIndex ++;
					// Regex: "Port [1-4]:Calibrated MM/DD/YY HH:MM:SS[ ]*"
					WaitForLine(lineIndex, timeout);
					s = "Expected line " + lineIndex.ToString() + " to contain \"Calibrated MM/DD/YY HH:MM:SS\" for port "
						+ reported_port.ToString() + "\n";
					if (Tokens.NumTokens(lineIndex) == 3)
					{
						if (Tokens.GetToken(lineIndex, 0).CompareTo("Calibrated") == 0)
						{	// This line is correct and has been parsed - it contains tokens for calibrated date and time
							// Like the last-sample and start dates below, the two-digit year is
							// taken as 20YY once the all-zero date is ruled out.
							string[] date = Tokens.GetToken(lineIndex, 1).Split('/');		// Split the 'MM/DD/YY' into tokens for MM DD and YY 
							string[] time = Tokens.GetToken(lineIndex, 2).Split(':');		// Split the 'HH:MM:SS' tokens for HH MM and SS
							
							if (date.GetLength(0) == 3 && time.GetLength(0) == 3)
							{	// They both had the correct number of sub-tokens, so we'll store their converted values in a DateTime object
								int year = Convert.ToInt32(date[2]);
								int month = Convert.ToInt32(date[0]);
								int day = Convert.ToInt32(date[1]);
								int hour = Convert.ToInt32(time[0]);
								int min = Convert.ToInt32(time[1]);
								int second = Convert.ToInt32(time[2]);
								
								// All zeros ("00/00/00 00:00:00") means no calibration. Any
								// nonzero seconds value, or any of the other five fields above
								// zero, is taken as a real date.
								if (!(year <= 0 && month <= 0 && day <= 0 && hour <= 0 && min <= 0) || second > 0)
								{
								    try
								    {
								        list[port].Calibrated = new DateTime(2000 + year, month, day, hour, min, second);			// Store the calibration date/time of this port
								    }catch
								    {
								        // A year-1111 DateTime marks a date the device sent that
								        // DateTime rejects, such as month 13, so a bad value does
								        // not abort the download.
								        list[port].Calibrated = new DateTime(1111, 1, 1, 1, 1, 1);
								    }
								}
								else
								    list[port].CalibrationNone();
								s = "";
							}
						}
					}
					AddError(s);
					for (int channel = 0; channel < nchannels; channel ++)
					{	// For all the channels
						int npoints = 0;
						
						DeviceSensorChannelInfo temp = new DeviceSensorChannelInfo();					// A place to store our channel information while we parse it
						
						
						// "Port [0-9]:[ ]*[0-9] points"
						lineIndex ++;
						WaitForLine(lineIndex, timeout);
						s = "Expected line " + lineIndex.ToString() + " to contain \"<num> points\" for port "
						+ reported_port.ToString() + " channel " + channel.ToString() + "\n";
						if (Tokens.NumTokens(lineIndex) == 2)
						{
							if (Tokens.GetToken(lineIndex, 1).CompareTo("points") == 0)
							{	// This line is correct and has been parsed
								npoints = Convert.ToInt32(Tokens.GetToken(lineIndex, 0));
								s = "";
							}
						}
						AddError(s);
						
						// Set even when the "points" line failed and npoints stayed 0, which
						// leaves an empty curve marked as known.
						temp.CalibrationKnown = true;
						
						for (int point = 0; point < npoints; point ++)
						{	// For all the points in the calibration curve
							DeviceSensorCalibrationPoint calibPoint = new DeviceSensorCalibrationPoint();
							
							// "Port [0-9]:[ ]*Measured <float>[ ]*"
							lineIndex ++;
							WaitForLine(lineIndex, timeout);
							s = "Expected line " + lineIndex.ToString() + " to contain \"Measured <float>\" for port "
								+ reported_port.ToString() + " channel " + channel.ToString() + " point " + point.ToString() + "\n";
							if (Tokens.NumTokens(lineIndex) == 2)
							{
								if (Tokens.GetToken(lineIndex, 0).CompareTo("Measured") == 0)
								{	// This line is correct and has been parsed
									calibPoint.Measured = Convert.ToDouble(Tokens.GetToken(lineIndex, 1));
									s = "";
								}
							}
							AddError(s);
						
							// "Port [0-9]:[ ]*Actual <float>[ ]*"
							lineIndex ++;
							WaitForLine(lineIndex, timeout);
							s = "Expected line " + lineIndex.ToString() + " to contain \"Actual <float>\" for port "
								+ reported_port.ToString() + " channel " + channel.ToString() + " point " + point.ToString() + "\n";
							if (Tokens.NumTokens(lineIndex) == 2)
							{
								if (Tokens.GetToken(lineIndex, 0).CompareTo("Actual") == 0)
								{	// This line is correct and has been parsed
									calibPoint.Actual = Convert.ToDouble(Tokens.GetToken(lineIndex, 1));
									s = "";
								}
							}
							AddError(s);
							
							// Every point is added even when its Measured or Actual line failed,
							// leaving that field at its default.
							temp.CalibrationPoints.Add(calibPoint);
						}
						
						// Channels are appended in the order sent; the channel description pass
						// below indexes this list by the device's channel number minus one.
						list[port].Channels.Add(temp);
					}
					
					// "Port [0-9]:[ ]*Sampled every [0-9]* seconds[#]*"
					lineIndex ++;
					WaitForLine(lineIndex, timeout);
					s = "Expected line " + lineIndex.ToString() + " to contain \"Sampled every <num> seconds\" for port "
						+ reported_port.ToString() + "\n";
					if (Tokens.NumTokens(lineIndex) == 4)
					{
						if (Tokens.GetToken(lineIndex, 0).CompareTo("Sampled") == 0 && Tokens.GetToken(lineIndex, 1).CompareTo("every") == 0
							&& Tokens.GetToken(lineIndex, 3).CompareTo("seconds") == 0)
						{	// This line is correct and has been parsed
							list[port].SamplePeriod = Convert.ToInt32(Tokens.GetToken(lineIndex, 2));
							s = "";
						}
					}
					AddError(s);
					
					// "Port [0-9]:[ ]*Stored every [0-9]* seconds[ ]*"
					lineIndex ++;
					WaitForLine(lineIndex, timeout);
					s = "Expected line " + lineIndex.ToString() + " to contain \"Stored every <num> seconds\" for port "
						+ reported_port.ToString() + "\n";
					if (Tokens.NumTokens(lineIndex) == 4)
					{
						if (Tokens.GetToken(lineIndex, 0).CompareTo("Stored") == 0 && Tokens.GetToken(lineIndex, 1).CompareTo("every") == 0
							&& Tokens.GetToken(lineIndex, 3).CompareTo("seconds") == 0)
						{	// This line is correct and has been parsed
							list[port].StorePeriod = Convert.ToInt32(Tokens.GetToken(lineIndex, 2));
							s = "";
						}
					}
					AddError(s);
					
					// "Port [0-9]:[ ]*[0-9]*/[0-9]*/[0-9]*[ ]*"
					lineIndex ++;
					WaitForLine(lineIndex, timeout);
					s = "Expected line " + lineIndex.ToString() + " to contain \"MM/DD/YY\" for port "
						+ reported_port.ToString() + "\n";
					if (Tokens.NumTokens(lineIndex) == 1)
					{
						string[] tokens = Tokens.GetToken(lineIndex, 0).Split('/');
						if (tokens.GetLength(0) == 3)
						{
							// Two-digit year, e.g. "03/15/12" becomes 15 March 2012.
							int year = Convert.ToInt32(tokens[2]) + 2000;
							int month = Convert.ToInt32(tokens[0]);
							int day = Convert.ToInt32(tokens[1]);
							
							// "Port [0-9]:[ ]*[0-9]*:[0-9]*:[0-9]*[ ]*"
							lineIndex ++;
							WaitForLine(lineIndex, timeout);
							s = "Expected line " + lineIndex.ToString() + " to contain \"HH:MM:SS\" for port "
								+ reported_port.ToString() + "\n";
							if (Tokens.NumTokens(lineIndex) == 1)
							{
								tokens = Tokens.GetToken(lineIndex, 0).Split(':');
								if (tokens.GetLength(0) == 3)
								{	// This line is correct and has been parsed
									int hour = Convert.ToInt32(tokens[0]);
									int min = Convert.ToInt32(tokens[1]);
									int sec = Convert.ToInt32(tokens[2]);
										try
										{
									    list[port].LastTime = new DateTime(year, month, day, hour, min, sec);			// Store the date/time of the last sample taken by this port
										}catch
										{
										    list[port].LastTime = new DateTime(1111, 1, 1, 1, 1, 1);
										}
									s = "";
								}
							}
							AddError(s);
							// The time error was already queued just above, so s is cleared to
							// avoid a second message for the date line.
							s = "";
						}
					}
					AddError(s);
					
					// "Port [0-9]:[ ]*[0-9]*[ ]*"
					lineIndex ++;
					WaitForLine(lineIndex, timeout);
					// This block reads the start time, although the message repeats the date
					// wording.
					s = "Expected line " + lineIndex.ToString() + " to contain \"MM/DD/YY\" for port "
						+ reported_port.ToString() + "\n";
					if (Tokens.NumTokens(lineIndex) == 1)
					{
						string[] tokens = Tokens.GetToken(lineIndex, 0).Split('/');
						if (tokens.GetLength(0) == 3)
						{
							int year = Convert.ToInt32(tokens[2]) + 2000;
							int month = Convert.ToInt32(tokens[0]);
							int day = Convert.ToInt32(tokens[1]);
							
							// "Port [0-9]:[ ]*[0-9]*:[0-9]*:[0-9]*[ ]*"
							lineIndex ++;
							WaitForLine(lineIndex, timeout);
							s = "Expected line " + lineIndex.ToString() + " to contain \"HH:MM:SS\" for port "
								+ reported_port.ToString() + "\n";
							if (Tokens.NumTokens(lineIndex) == 1)
							{
								tokens = Tokens.GetToken(lineIndex, 0).Split(':');
								if (tokens.GetLength(0) == 3)
								{	// This line is correct and has been parsed
									int hour = Convert.ToInt32(tokens[0]);
									int min = Convert.ToInt32(tokens[1]);
									int sec = Convert.ToInt32(tokens[2]);

                                    try
                                    {
									    list[port].StartTime = new DateTime(year, month, day, hour, min, sec);			// Store the start date/time of this port
                                    }catch
                                    {
										list[port].StartTime = new DateTime(1111, 1, 1, 1, 1, 1);
                                    }
									s = "";
								}
							}
							AddError(s);
							s = "";
						}
					}
					AddError(s);
					
					// Parse the information for each channel - regex "Port [0-9]:[ ]*[a-zA-Z0-9]:[#]*" etc.
					for (int channel = 0; channel < nchannels; channel ++)
					{
						int n = 0;			// Channel number
						// Port [0-9]:[ ]*[0-9]:[a-z-A-Z0-9(),+%-.!]*.[bits,hex,units,iirfilter,name]*
						// channel number and type
						lineIndex ++;
						WaitForLine(lineIndex, timeout);
						s = "Expected line " + lineIndex.ToString() + " to contain \"<num><type>\" for port "
							+ reported_port.ToString() + " channel " + channel.ToString() + "\n";
						if (Tokens.NumTokens(lineIndex) == 1)
						{
							string str = Tokens.GetToken(lineIndex, 0);
							int i;
							for (i = 0; i < str.Length; i ++)
							{
								if (!char.IsDigit(str[i])) break;
								
								n *= 10;
								// Leading digits form the channel number and the rest is the type
								// letter, e.g. "2H" gives n = 2 and type "H".
								n += Convert.ToInt32(str[i]) - Convert.ToInt32('0');
							}
							
							string type = str.Substring(i);
							
							// Only when both a number of 1 or more and a type are present is n
							// made zero-based; otherwise n stays 0 and the lines below write to
							// the first channel.
							if (type != null && type.CompareTo("") != 0 && n > 0)
							{
								// Device channels are numbered from 1 while the Channels list
								// starts at 0.
								n --;
									
								if (type.CompareTo("T") == 0) 
									list[port].Channels[n].ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE;
								else if (type.CompareTo("H") == 0) 
									list[port].Channels[n].ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY;
								else if (type.CompareTo("P") == 0) 
									list[port].Channels[n].ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_PRESSURE;
								else													// Don't have one of the above - unknown channel
									list[port].Channels[n].ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_UNKNOWN;
								s = "";
							}
						}
						AddError(s);
					
						// bits[ ]*[unsigned,signed]
						lineIndex ++;
						WaitForLine(lineIndex, timeout);
						s = "Expected line " + lineIndex.ToString() + " to contain \"<num> bits [un]signed\" for port "
							+ reported_port.ToString() + " channel " + channel.ToString() + "\n";
						if (Tokens.NumTokens(lineIndex) == 3)
						{
							if (Tokens.GetToken(lineIndex, 1).CompareTo("bits") == 0
								&& (Tokens.GetToken(lineIndex, 2).CompareTo("signed") == 0 || Tokens.GetToken(lineIndex, 2).CompareTo("unsigned") == 0))
							{	// This line is correct and has been parsed
								list[port].Channels[n].Bits = Convert.ToInt32(Tokens.GetToken(lineIndex, 0));
								if (Tokens.GetToken(lineIndex, 2).CompareTo("signed") == 0)
									list[port].Channels[n].Signed = true;
								else
									list[port].Channels[n].Signed = false;
								s = "";
							}
						}
						AddError(s);
						
						// max hex [float]
						lineIndex ++;
						WaitForLine(lineIndex, timeout);
						s = "Expected line " + lineIndex.ToString() + " to contain \"<hex> <float>\" for port "
							+ reported_port.ToString() + " channel " + channel.ToString() + "\n";
						if (Tokens.NumTokens(lineIndex) == 2)
						{	// This line is correct and has been parsed
							// The code is sent in hex. For a signed channel whose top bit is set,
							// it is sign-extended from Bits bits, e.g. 12 bits with "FFF" gives
							// 4095 - 4096 = -1.
							list[port].Channels[n].MaxCode = Convert.ToInt32(Tokens.GetToken(lineIndex, 0), 16);
							// Depends on Bits and Signed from the previous line; a failed bits
							// line leaves Bits at its default when this shift is done.
							if (list[port].Channels[n].Signed &&
									(list[port].Channels[n].MaxCode & (1 << (list[port].Channels[n].Bits - 1))) != 0)
								list[port].Channels[n].MaxCode = -(1 << list[port].Channels[n].Bits) + list[port].Channels[n].MaxCode;
							list[port].Channels[n].MaxMeasurement = Convert.ToDouble(Tokens.GetToken(lineIndex, 1));
							s = "";
						}
						AddError(s);
						
						// min hex [float]
						lineIndex ++;
						WaitForLine(lineIndex, timeout);
						s = "Expected line " + lineIndex.ToString() + " to contain \"<hex> <float>\" for port "
							+ reported_port.ToString() + " channel " + channel.ToString() + "\n";
						if (Tokens.NumTokens(lineIndex) == 2)
						{	// This line is correct and has been parsed
							list[port].Channels[n].MinCode = Convert.ToInt32(Tokens.GetToken(lineIndex, 0), 16);
							if (list[port].Channels[n].Signed &&
									(list[port].Channels[n].MinCode & (1 << (list[port].Channels[n].Bits - 1))) != 0)
								list[port].Channels[n].MinCode = -(1 << list[port].Channels[n].Bits) + list[port].Channels[n].MinCode;
							list[port].Channels[n].MinMeasurement = Convert.ToDouble(Tokens.GetToken(lineIndex, 1));
							s = "";
						}
						AddError(s);
					
						// units
						lineIndex ++;
						WaitForLine(lineIndex, timeout);
						s = "Expected line " + lineIndex.ToString() + " to contain \"<units>\" for port "
							+ reported_port.ToString() + " channel " + channel.ToString() + "\n";
						if (Tokens.NumTokens(lineIndex) == 1)
						{
							list[port].Channels[n].Units = Tokens.GetToken(lineIndex, 0);
							s = "";
						}
						AddError(s);
						
						// IIR Filter
						lineIndex ++;
						WaitForLine(lineIndex, timeout);
						s = "Expected line " + lineIndex.ToString() + " to contain \"IIR filter <num>% last output\" for port "
							+ reported_port.ToString() + " channel " + channel.ToString() + "\n";
						if (Tokens.NumTokens(lineIndex) == 5)
						{
							if (Tokens.GetToken(lineIndex, 0).CompareTo("IIR") == 0 && Tokens.GetToken(lineIndex, 1).CompareTo("filter") == 0
								&& Tokens.GetToken(lineIndex, 3).CompareTo("last") == 0 && Tokens.GetToken(lineIndex, 4).CompareTo("output") == 0)
							{	// This line is correct and has been parsed
								list[port].Channels[n].Filter = "IIR filter " + Tokens.GetToken(lineIndex, 2) + " last output";
								s = "";
							}
						}
						AddError(s);
						
						// Only newer firmware sends a name line per channel; reading it on older
						// firmware would take the next port's number line as a name.
						if (isNewFirmware(deviceInfo))				//new firmware (retrieving the sensor name config)
						{
							// sensor's name
							lineIndex ++;
							WaitForLine(lineIndex, timeout);
							s = "Expected line " + lineIndex.ToString() + " to contain \"<name> name\" for port "
								+ reported_port.ToString() + " channel " + channel.ToString() + "\n";
	
                            if (Tokens.NumTokens(lineIndex) >= 1)			// Sensor names might be made of several words, for example "long sensor name"
							{
							
								// Index of the last token, not a count.
								int totalTokens = (Tokens.NumTokens(lineIndex)-1);
								
								//clear the old name
								list[port].SensorName = "";
								
								
								//if the sensor has not been renamed
								if (Tokens.GetToken(lineIndex, 0).Equals("Default") && Tokens.GetToken(lineIndex, totalTokens).Equals("name"))
								{
									s = "";
                                }
                                else    //sensor has been renamed
                                {
									for (int m = 0; m <= totalTokens; m++)
									{
										if (m > 0) {
											list[port].SensorName += " ";
										}
										// Tokens are joined with single spaces, so runs of spaces
										// in a stored name collapse to one.
										list[port].SensorName += Tokens.GetToken(lineIndex, m);
									}
									s = "";
                                }
                            }
							AddError(s);
							
						}
					}
					lineIndex ++;
					port ++;
				}
				
                CheckErrors();
                // Only a full parse is cached; after a parse error nothing is stored and the next
                // call queries the device again.
                cache.Add(typeof(DeviceSensorInfoList), list);
                
            }catch (Exception e)
            {
                // Parse errors are swallowed, so the caller gets list as built so far or null. Any
                // other exception is logged and rethrown.
                if (e.GetType() != typeof(DeviceComParseException))
                {
                    Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
            finally
            {
                // Each cleanup step is caught on its own so a failure in End() still lets the
                // socket close.
                try
                {
                    End();
                }catch (Exception e)
                {
                    Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
                }
                try
                {
                    if (Stream.GetType() == typeof(BranoRaIPPortStream)) ((BranoRaIPPortStream)Stream).CloseSocket();     //finished, close the socket
                }catch (Exception e)
                {
                    Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
                }
            }
            
            return list;
        }
        
        /// <summary>
        /// Renames the sensor on sensorPort; sensorPort is sent as one character, so it must be an
        /// ASCII port character.
        /// </summary>
        public DeviceInfo Update(BranoRaStream stream, Cache<Type, DeviceDownloadInfo> cache, char sensorPort, string sensorName)
        {
        	DeviceInfo deviceInfo = null;

			DeviceComVersion2nDeviceInfo cDevInfo = new DeviceComVersion2nDeviceInfo(Device, -1);
			// Device information is fetched before Stream is set, so any socket handling inside
			// that download uses its own state and not this handler's.
			deviceInfo = (DeviceInfo)cDevInfo.Download(stream, cache);
			
			Stream = stream;

			//check for an empty sensor name
			if (sensorName == "") {
				// Sending "Default name" makes the device report the unrenamed state that Download
				// treats as an empty name.
				sensorName = "Default name";
			}
		
            try
            {
                if (Stream.GetType() == typeof(BranoRaIPPortStream)) ((BranoRaIPPortStream)Stream).OpenSocket();          //need to re-open the socket
                int timeout = 3000;
                
          
                byte[] sensorSet = System.Text.Encoding.ASCII.GetBytes(sensorName);

				//the firmware limit is 26 bytes
			                
                int totalBytes = (sensorSet.Length) < 26 ? (sensorSet.Length) : 26;	//limit the sensor name to 26 bytes
                
                // Layout: 'N', port, name bytes, newline, and a 0 byte.
                byte[] req = new byte[totalBytes+4];		// Send the command bytes
                req[0] = Convert.ToByte('N');
                req[1] = Convert.ToByte(sensorPort);

                Array.Copy(sensorSet, 0, req, 2, totalBytes);
                
                req[(totalBytes+2)] = Convert.ToByte('\n');
                req[(totalBytes+3)] = 0;


                Start(req, req.Length);
                
       
                //figure out the status			
                WaitForLine(0, timeout);
                string s = Tokens.GetToken(0, 0);
                
                // A reply of "N1" makes the command go out again with the port byte doubled; the
                // second reply is read but not checked.
                if (s.Equals("N1"))
                {
                    // The previous exchange closed the IP socket, so it is opened again before
                    // resending.
                    if (Stream.GetType() == typeof(BranoRaIPPortStream)) ((BranoRaIPPortStream)Stream).OpenSocket();          //resend the command with the port repeated
                    req = new byte[totalBytes+5];		// Send the command bytes
	                req[0] = Convert.ToByte('N');
	                req[1] = Convert.ToByte(sensorPort);
	                req[2] = Convert.ToByte(sensorPort);

					Array.Copy(sensorSet, 0, req, 3, totalBytes);
					
					req[(totalBytes+3)] = Convert.ToByte('\n');
	                req[(totalBytes+4)] = 0;


	                Start(req, req.Length);
	                
	                WaitForLine(0, timeout);
	                s = Tokens.GetToken(0, 0);
                
                }
                
				// The returned DeviceInfo comes from before the rename; it does not show the new
				// name.
				return deviceInfo;
				
            }catch (Exception e)
            {
            	// Unlike Download, every exception here, parse errors included, is rethrown to the
            	// caller.
            	Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
                throw;
            }
            finally
            {
                try
                {
                    End();
                }catch (Exception e)
                {
                    Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
                }
                try
                {
                    if (Stream.GetType() == typeof(BranoRaIPPortStream)) ((BranoRaIPPortStream)Stream).CloseSocket();     //finished, close the socket
                }catch (Exception e)
                {
                    Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
                }
            }
            
        }
    }
}
