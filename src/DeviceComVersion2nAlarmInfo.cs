 using System;
 using System.IO;
 using System.Net.Sockets;
 using System.Diagnostics;
 
 namespace BranoRa
 {
 	/**
 	 * Specialization of DeviceComVersion2nInfo to detect and decode
 	 * alarm configuration information for all sensors connected to a v2n devices
 	 */
    public class DeviceComVersion2nAlarmInfo : DeviceComVersion2nInfo
    {
    	/**
    	 * Constructor
    	 * 
    	 * \param device \b DeviceComVersion2n that contains this communication handler
    	 */
        public DeviceComVersion2nAlarmInfo(DeviceComVersion2n device)
        : base(device)
        {
        }
        /**
         * Gets the alarm information associated with the given BranoRaStream
         * This is the main method for this class, it will trigger the exchange required to 
         * get the alarm configuration and then parse and validate the response from the device.  This function 
         * should be called once for these combinations of BranoRaStream and DeviceType (e.g. an alarm
         * configuration is only retrieved once for a COM port, but will be retrieved again for that port if 
         * a USB or an IP connection is involved)
         * 
         * \param stream (\b BranoRaStream) A successfully open stream to communicate with the device
         * \param cache (Cache) A container to allow data to be shared between requests for the 
         * the same BranoRaStream/Device pair.  This allows, for example, requests for Sensor information and 
         * Alarm information to both contain the Device information at some point in their execution, but 
         * only have to perform the query once
         */
        public override DeviceDownloadInfo Download(BranoRaStream stream, Cache<Type, DeviceDownloadInfo> cache)
        {
        	// Null if the device or sensor download throws a parse error; Known is set only after
        	// a full parse.
        	DeviceAlarmInfo info = null;
        	Stream = stream;
            try
            {
				DeviceComVersion2nDeviceInfo cDevInfo = new DeviceComVersion2nDeviceInfo(Device, -1);
				DeviceInfo deviceInfo = (DeviceInfo)cDevInfo.Download(stream, cache);

				DeviceComVersion2nSensorInfo cSensInfo = new DeviceComVersion2nSensorInfo(Device);
				// Sensor information supplies each channel's type for the alarm thresholds; both
				// downloads come from the cache when already fetched for this stream.
				DeviceSensorInfoList sensorInfoList = (DeviceSensorInfoList)cSensInfo.Download(stream, cache);

                // Each download above closes an IP socket when it finishes, so it has to be opened
                // again here.
                if (stream.GetType() == typeof(BranoRaIPPortStream)) ((BranoRaIPPortStream)Stream).OpenSocket();		//need to re-open the socket

                
                int timeout = 3000;
                
                info = new DeviceAlarmInfo();
                
                
                byte[] req = new byte[1];		// Send the command bytes
                req[0] = Convert.ToByte('A');
                
                Start(req, 1);
        		// The whole reply is gathered before parsing because it is walked token by token
        		// and not line by line.
        		WaitForTimeout(timeout);
        		DeviceComVersion2nTokenIterator ittr = new DeviceComVersion2nTokenIterator(this);
        		
        		// Both tokens are always consumed, even when the first one does not match, because
        		// evaluation short-circuits only on a match.
        		if (ittr.WaitForNextToken(0) != "AC" ||	ittr.WaitForNextToken(0) != "alarm") AddError("Expected \"AC alarm\"\n");
        		string s = ittr.WaitForNextToken(0);
        		// Any word other than "enabled" counts as disabled.
        		if (s == "enabled")
        			info.AC_Enabled = true;
        		else
        			info.AC_Enabled = false;
        		
        		CheckErrors();
        		
        		for (int p = 0; p < deviceInfo.NumPorts; p ++)
        		{
        			DeviceAlarmInfo.SensorData data = new DeviceAlarmInfo.SensorData();
        			
        			if (ittr.WaitForNextToken(0) != "Port")
        			{
        				AddError("Expected 'port'");
        				CheckErrors();
        			}
        			
        			// Port numbers come as "1:", "2:", ... and must follow the loop order exactly.
        			if (ittr.WaitForNextToken(0) != (p + 1).ToString() + ":")
        			{
        				AddError("Expected port number");
        				CheckErrors();
        			}
        			
        			s = ittr.WaitForNextToken(0);
        			uint relLength;

        			if (s == "No")
        			{	// No data!
        				if (ittr.WaitForNextToken(0) != "data")
        				{
	        				AddError("Expected 'No data'");
        					CheckErrors();
        				}
        				data.SetNoData();
        			}
        			else if (s == "Disabled")
        			{
        				data.SetDisabled();
        			}
        			else if (s == "close" && ittr.WaitForNextToken(0) == "relay" && ittr.WaitForNextToken(0) == "for"
        				&& uint.TryParse(ittr.WaitForNextToken(0), out relLength) && ittr.WaitForNextToken(0) == "seconds")
        			{	// Relay alarm enabled 
        				data.SetEnabled();
        				data.RelayLength = relLength;
        				
        				bool foundChannels = false;
        				
        				// At most NumChannels channel entries are read; fewer is allowed once at
        				// least one has been parsed.
        				for (int j = 0; j < deviceInfo.NumChannels; j ++)
        				{
        					DeviceAlarmInfo.ChannelData channDat = null;
        					
        					if (ittr.RemainingTokens < 3)
        					{
        						if (j == 0)
        						{
        							AddError("Unable to parse channel information");
        							CheckErrors();
        						}
        						break;
        					}
        					
        					if (ittr.WaitForNextToken(0) != "Channel")
        					{
        						if (j == 0)
        						{
        							AddError("Unable to parse channel information");
        							CheckErrors();
        						}
        						// A non-"Channel" token belongs to the next port, so it is pushed
        						// back for the port check.
        						ittr.reverse();
        						break;
        					}
        						
        					s = ittr.WaitForNextToken(0);
        					uint channelNumber;

        					// Drops the trailing character, e.g. "2:" gives 2; the number picks
        					// the channel type from the sensor list, 1-based.
        					if (!uint.TryParse(s.Substring(0, s.Length - 1), out channelNumber))
        					{
        						AddError("Unable to parse channel information");
        						CheckErrors();
        					}

        					while (ittr.WaitForNextToken(0) != "<"){};
        					float outMin;
        					uint outMinTime;
        					uint outMaxTime;
        					float outMax;
        					if (!(float.TryParse(ittr.WaitForNextToken(0), out outMin) && ittr.WaitForNextToken(0) == "for"
        						&& uint.TryParse(ittr.WaitForNextToken(0), out outMinTime)) || ittr.WaitForNextToken(0) != "seconds")
        					{
        						AddError("Unable to parse channel information");
        						CheckErrors();
        						break;
        					}

        					while (ittr.WaitForNextToken(0) != ">"){};
        					if (!(float.TryParse(ittr.WaitForNextToken(0), out outMax) && ittr.WaitForNextToken(0) == "for"
        						&& uint.TryParse(ittr.WaitForNextToken(0), out outMaxTime)) || ittr.WaitForNextToken(0) != "seconds")
        					{
        						AddError("Unable to parse channel information");
        						CheckErrors();
        						break;
        					}
        					
        					foundChannels = true;
        					channDat = new DeviceAlarmInfo.ChannelData();
        					// A channel number of 0 or one larger than the sensor's channel count
        					// makes this index throw.
        					channDat.SetData(sensorInfoList[p].Channels[(int)channelNumber - 1].ChannelType, outMin, outMinTime, outMax, outMaxTime);
        					data.ChannelDataList.Add(channDat);
        				}
        				
        				if (!foundChannels)
        				{
        					AddError("Unable to parse channel information");
        					CheckErrors();
        				}
        			}
        			else
        			{
  	        				AddError("Unable to parse sensor information");
    	    				CheckErrors();
        			}
        			
        			info.SensorDataList.Add(data);
        		}
        			
        		
                CheckErrors();
                
                info.Known = true;
            }catch (Exception e)
            {
                // Parse errors are swallowed and the partly filled info is returned with Known
                // still false.
                if (e.GetType() != typeof(DeviceComParseException))
                {
                    Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
                    throw;
                }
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
            
            return info;
        }
    }
}
