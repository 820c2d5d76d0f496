/*
 * Downloads stored sensor samples for one port over HTTP in blocks of at most 1500 samples. Each
 * block is requested with a GET whose query encodes port, start time and sample count; the
 * stream's DataReceived handler feeds raw bytes to an HTTPDecoder, whose Decoded event appends the
 * payload to a shared byte list and wakes the download thread through wait_object. Download pulls
 * fixed-size records from that list, decodes each as an event, a missing-sample marker or a scaled
 * measurement, and checks a one-byte checksum, retrying a bad block up to four times. Good blocks
 * are appended to the result and passed to the block callback.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace BranoRa
{
    public class DeviceComVersion2nSensorData : DeviceComVersion2nData
    {
        /// <summary>
        /// Created once in the constructor so the same delegate can be added in Download and
        /// removed in End.
        /// </summary>
        private BranoRaStreamDataReceivedEventHandler handler;
        /// <summary>
        /// Set when decoded payload arrives; WaitForBytes uses it to restart its idle timer.
        /// </summary>
        private bool data_arrived;
        /// <summary>
        /// FIFO of decoded payload bytes filled by decoder_Decoded and emptied from the front by
        /// GetBytes and FindByte; every access takes a lock on the list.
        /// </summary>
        private List<byte> bytes;
        private DeviceDownloadCallbackDelegate block_callback;
        private DeviceInfo device_info;
        private DeviceSensorInfoList sensor_info;
        /// <summary>
        /// Holds the requested port, start and sample count, and collects the items of every block
        /// in order.
        /// </summary>
        private DeviceSensorData sensor_data;
        private HTTPDecoder decoder;

        public delegate void BlockCompleteEventHandler(DeviceComVersion2nSensorData sender, DeviceSensorData block_data, Exception e);

        /// <summary>
        /// Raised only when a block fails its checksum for the last time, together with the
        /// mismatch exception.
        /// </summary>
        public event BlockCompleteEventHandler BlockComplete;

        public DeviceComVersion2nSensorData(DeviceComVersion2n device, DeviceDownloadCallbackDelegate block_callback, int port, DateTime start, int num_samples)
            : base(device)
        {
            sensor_data = new DeviceSensorData(port, start, num_samples);
            handler = new BranoRaStreamDataReceivedEventHandler(DataReceivedComplete);
            this.BlockComplete = null;
            this.BlockCallback = block_callback;
            this.DeviceInfo = null;
            this.SensorInfo = null;
            this.decoder = null;
        }

        /// <summary>
        /// When set before Download, the device info query is skipped; its NumChannels also bounds
        /// the missing-sample code range.
        /// </summary>
        public DeviceInfo DeviceInfo
        {
            get { return device_info; }
            set { device_info = value; }
        }

        /// <summary>
        /// When set before Download, the sensor info query is skipped; it supplies each port's
        /// store period and channel layout.
        /// </summary>
        public DeviceSensorInfoList SensorInfo
        {
            get { return sensor_info; }
            set { sensor_info = value; }
        }

        public DeviceDownloadCallbackDelegate BlockCallback
        {
            get { return block_callback; }
            private set { block_callback = value; }
        }

        /// <summary>
        /// Throws a DeviceComParseException for any non-empty message, so the first error ends
        /// parsing; null and empty strings are ignored.
        /// </summary>
        public void AddError(string e)
        {
            if ((e != null) && (e.CompareTo("") != 0)) throw new DeviceComParseException(e);
        }

        public override DeviceDownloadInfo Download(BranoRaStream stream, Cache<Type, DeviceDownloadInfo> cache)
        {
            Stream = stream;
            this.decoder = new HTTPDecoder();
            this.decoder.Decoded += new HTTPDecoder.DecodedDelegate(this.decoder_Decoded);
            int block = 0;
            int sample = 0;
            int restart = 0;
            // block counts good blocks, sample counts samples covered by good blocks, restart
            // counts consecutive checksum failures of the current block, and sensor_time is the
            // offset in seconds from Start to the current block.
            int sensor_time = 0;

            DateTime start_time = DateTime.Now;

            try
            {
                this.bytes = new List<byte>();
                if (Abort) throw new Exception("Abort signal while waiting for line of data from device.");
                if (this.DeviceInfo == null)
                {
                    DeviceComVersion2nDeviceInfo command_device = new DeviceComVersion2nDeviceInfo(Device, -1);
                    this.DeviceInfo = (DeviceInfo)command_device.Download(stream, cache);
                }

                if (Abort) throw new Exception("Abort signal while waiting for line of data from device.");

                if (this.SensorInfo == null)
                {
                    DeviceComVersion2nSensorInfo command_sensor = new DeviceComVersion2nSensorInfo(Device);
                    this.SensorInfo = (DeviceSensorInfoList)command_sensor.Download(stream, cache);
                }
                // Subscribed once before the block loop; End removes it.
                lock (Stream) { Stream.DataReceived += handler; }
                while (sample < sensor_data.NumSamples)
                {
                    if (Abort) throw new Exception("Abort signal while waiting for line of data from device.");
                    lock (Stream)
                    {
                        if (stream.GetType() == typeof(BranoRaIPPortStream)) ((BranoRaIPPortStream)Stream).OpenSocket();
                        // Pending receive data and the text logs are cleared before each request
                        // so they hold only this block's traffic.
                        Stream.Consume(Stream.NumReceivable());

                        Stream.ClearReceiveBinaryText();
                        Stream.ClearReceiveText();
                        Stream.ClearSendText();

                    }


                    // After the multiplication below this holds the seconds spanned by the whole
                    // block.
                    int sensor_sample_period = SensorInfo.SensorInfo[sensor_data.Port].StorePeriod;
                    DateTime sensor_data_start = new DateTime(sensor_data.Start.Ticks);
                    int num_samples = 1500;
                    int sample_level = 0;
                    // Example: with 3200 samples requested the blocks hold 1500, 1500 and 200
                    // samples.
                    if (num_samples > sensor_data.NumSamples - sample) num_samples = sensor_data.NumSamples - sample;
                    sensor_sample_period *= num_samples;
                    // Example: with a 60 s store period a full block spans 90000 s, so the second
                    // block starts 90000 s after Start.
                    sensor_data_start = sensor_data_start.Add(TimeSpan.FromSeconds(sensor_time));
                    DeviceSensorData block_data = new DeviceSensorData(sensor_data.Port, sensor_data_start, num_samples);
                    int timeout = Properties.Settings.Default.DeviceIPTimeout * 1000;

                    // 21 ASCII bytes: 'd', the 1-based port as two digits, then month, day,
                    // two-digit year, hour, minute and second, and the sample count as six digits;
                    // for port 0 and 1500 samples these parts read "01" and "001500".
                    byte[] cmnd = new byte[21];
                    cmnd[0] = Convert.ToByte('d');
                    // Only the last two digits of the 1-based port are sent.
                    string str = (sensor_data.Port + 1).ToString("00");
                    cmnd[1] = Convert.ToByte(str[str.Length - 2]);
                    cmnd[2] = Convert.ToByte(str[str.Length - 1]);
                    str = sensor_data_start.Month.ToString("00");
                    cmnd[3] = Convert.ToByte(str[str.Length - 2]);
                    cmnd[4] = Convert.ToByte(str[str.Length - 1]);
                    str = sensor_data_start.Day.ToString("00");
                    cmnd[5] = Convert.ToByte(str[str.Length - 2]);
                    cmnd[6] = Convert.ToByte(str[str.Length - 1]);
                    str = (sensor_data_start.Year - 2000).ToString("00");
                    cmnd[7] = Convert.ToByte(str[str.Length - 2]);
                    cmnd[8] = Convert.ToByte(str[str.Length - 1]);
                    str = sensor_data_start.Hour.ToString("00");
                    cmnd[9] = Convert.ToByte(str[str.Length - 2]);
                    cmnd[10] = Convert.ToByte(str[str.Length - 1]);
                    str = sensor_data_start.Minute.ToString("00");
                    cmnd[11] = Convert.ToByte(str[str.Length - 2]);
                    cmnd[12] = Convert.ToByte(str[str.Length - 1]);
                    str = sensor_data_start.Second.ToString("00");
                    cmnd[13] = Convert.ToByte(str[str.Length - 2]);
                    cmnd[14] = Convert.ToByte(str[str.Length - 1]);
                    str = num_samples.ToString("000000");
                    cmnd[15] = Convert.ToByte(str[str.Length - 6]);
                    cmnd[16] = Convert.ToByte(str[str.Length - 5]);
                    cmnd[17] = Convert.ToByte(str[str.Length - 4]);
                    cmnd[18] = Convert.ToByte(str[str.Length - 3]);
                    cmnd[19] = Convert.ToByte(str[str.Length - 2]);
                    cmnd[20] = Convert.ToByte(str[str.Length - 1]);

                    lock (Stream)
                    {
                        // Marks the send log with the block number and the retry count.
                        Stream.AddSendText(Environment.NewLine + block.ToString() + ", " + restart.ToString() + ": ");
                        Stream.ClearReceiveBinaryText();

                        // The blank line after the request line ends the HTTP request header.
                        string http = "GET /request.htm?" + Encoding.ASCII.GetString(cmnd, 0, 21) + " HTTP/1.1" + "\r\n\r\n";

                        byte[] http_data = Encoding.UTF8.GetBytes(http);

                        // Send the command to the device
                        Stream.Send(http_data, http_data.Length);
                    }

                    int num_bytes = 0;
                    int alarm_index = -1;
                    int channel_index = 0;
                    // A record holds one field per channel, and its size in bytes is the sum of
                    // channel bits divided by 8; the alarm channel is the last 16-bit signed
                    // channel. Example: two 16-bit channels give 4-byte records.
                    foreach (DeviceSensorChannelInfo channel in SensorInfo.SensorInfo[sensor_data.Port].Channels)
                    {
                        num_bytes += channel.Bits;
                        if ((channel.Bits == 16) && channel.Signed) alarm_index = channel_index;
                        channel_index++;
                    }
                    // Without such a channel the block items, still empty, are appended and a
                    // parse exception is thrown; the outer catch swallows it, so Download returns
                    // what earlier blocks gathered.
                    if (alarm_index == -1)
                    {
                        sensor_data.Items.AddRange(block_data.Items);
                        throw new DeviceComParseException("At least 1 channel must be 16 bit signed!");
                    }
                    num_bytes /= 8;
                    byte[] data = new byte[num_bytes];
                    int[] values = new int[SensorInfo.SensorInfo[sensor_data.Port].Channels.Count];
                    double[] measurements = new double[SensorInfo.SensorInfo[sensor_data.Port].Channels.Count];
                    int index = 0;
                    // Declared inside the loop, so each attempt at a block starts its sum from
                    // zero.
                    uint checksum = 0;
                    DateTime sample_start_time = sensor_data_start;
                    int n;
                    for (n = 0; n < num_samples; n++)
                    {
                        bool is_event = false;
                        try
                        {
                            // GetBytes throws a timeout exception when no data arrives for the
                            // timeout; the message is written to the console and the exception
                            // rethrown.
                            GetBytes(data, num_bytes, timeout);
                        }
                        catch (Exception e)
                        {
                            System.Console.Write(e.Message);
                            throw;
                        }
                        index = 0;
                        for (int channel = 0; channel < SensorInfo.SensorInfo[sensor_data.Port].Channels.Count; channel++)
                        {
                            values[channel] = 0;
                            // Bytes are assembled big-endian, and every record byte, events
                            // included, is added to the checksum.
                            for (int byte_index = 0; byte_index < SensorInfo.SensorInfo[sensor_data.Port].Channels[channel].Bits / 8; byte_index++)
                            {
                                values[channel] *= 256;
                                checksum += data[index];
                                values[channel] += Convert.ToInt32(data[index++]);
                            }
                            // Two's complement sign extension: for a signed 16-bit field 0xFFFE =
                            // 65534, bit 15 is set, so the value becomes 65534 - 65536 = -2.
                            if (SensorInfo.SensorInfo[sensor_data.Port].Channels[channel].Signed && ((values[channel] & (1 << (SensorInfo.SensorInfo[sensor_data.Port].Channels[channel].Bits - 1))) != 0)) values[channel] = -(1 << SensorInfo.SensorInfo[sensor_data.Port].Channels[channel].Bits) + values[channel];
                        }
                        // The alarm channel value is compared with every event code below, and an
                        // item is added for each match.
                        if (values[alarm_index] == BranoRaTestStart.Alarm)
                        {
                            is_event = true;
                            // Test and alarm start and end events are stamped one store period
                            // before the current sample time; the other events use the current
                            // sample time.
                            block_data.Items.Add(new BranoRaTestStart(sample_start_time.AddSeconds(-SensorInfo.SensorInfo[sensor_data.Port].StorePeriod)));
                        }
                        if (values[alarm_index] == BranoRaTestEnd.Alarm)
                        {
                            is_event = true;
                            block_data.Items.Add(new BranoRaTestEnd(sample_start_time.AddSeconds(-SensorInfo.SensorInfo[sensor_data.Port].StorePeriod)));
                        }
                        if (values[alarm_index] == BranoRaAlarmStart.channel0)
                        {
                            is_event = true;
                            block_data.Items.Add(new BranoRaAlarmStart(sample_start_time.AddSeconds(-SensorInfo.SensorInfo[sensor_data.Port].StorePeriod), 0));
                        }
                        if (values[alarm_index] == BranoRaAlarmStart.channel1)
                        {
                            is_event = true;
                            block_data.Items.Add(new BranoRaAlarmStart(sample_start_time.AddSeconds(-SensorInfo.SensorInfo[sensor_data.Port].StorePeriod), 1));
                        }
                        if (values[alarm_index] == BranoRaAlarmEnd.channel0)
                        {
                            is_event = true;
                            block_data.Items.Add(new BranoRaAlarmEnd(sample_start_time.AddSeconds(-SensorInfo.SensorInfo[sensor_data.Port].StorePeriod), 0));
                        }
                        if (values[alarm_index] == BranoRaAlarmEnd.channel1)
                        {
                            is_event = true;
                            block_data.Items.Add(new BranoRaAlarmEnd(sample_start_time.AddSeconds(-SensorInfo.SensorInfo[sensor_data.Port].StorePeriod), 1));
                        }
                        if (values[alarm_index] == BranoRaSensorChange.Alarm)
                        {
                            is_event = true;
                            block_data.Items.Add(new BranoRaSensorChange(sample_start_time));
                        }
                        if (values[alarm_index] == BranoRaLastReview.Alarm)
                        {
                            is_event = true;
                            // These five events raise n here and lower it at the is_event step, so
                            // each uses one of the block's sample slots; the other events only
                            // lower it, cancelling the loop step so they take no slot. No event
                            // advances sample_start_time.
                            n++;
                            block_data.Items.Add(new BranoRaLastReview(sample_start_time));
                        }
                        if (values[alarm_index] == BranoRaACOff.Alarm)
                        {
                            is_event = true;
                            n++;
                            block_data.Items.Add(new BranoRaACOff(sample_start_time));
                        }
                        if (values[alarm_index] == BranoRaACOn.Alarm)
                        {
                            is_event = true;
                            n++;
                            block_data.Items.Add(new BranoRaACOn(sample_start_time));
                        }
                        if (values[alarm_index] == BranoRaDoorOpen.Alarm)
                        {
                            is_event = true;
                            n++;
                            block_data.Items.Add(new BranoRaDoorOpen(sample_start_time));
                        }
                        if (values[alarm_index] == BranoRaDoorClosed.Alarm)
                        {
                            is_event = true;
                            n++;
                            block_data.Items.Add(new BranoRaDoorClosed(sample_start_time));
                        }
                        if (is_event)
                        {
                            sample_level++;
                            n--;
                        }
                        else if ((values[alarm_index] >= -32759) && (values[alarm_index] <= -32734 + 2 * device_info.NumChannels))
                        {
                            block_data.Items.Add(new BranoRaMissingSample(values[alarm_index]));
                            sample_level++;
                            sample_start_time = sample_start_time.AddSeconds(SensorInfo.SensorInfo[sensor_data.Port].StorePeriod);
                        }
                        else
                        {
                            for (int channel = 0; channel < SensorInfo.SensorInfo[sensor_data.Port].Channels.Count; channel++)
                            {
                                // Linear map from the code range to the measurement range; for
                                // example MinCode 0, MaxCode 1000, MinMeasurement -40 and
                                // MaxMeasurement 60 turn code 250 into 0.25 × 100 - 40 = -15.
                                measurements[channel] = (Convert.ToDouble(values[channel]) - Convert.ToDouble(SensorInfo.SensorInfo[sensor_data.Port].Channels[channel].MinCode)) / (Convert.ToDouble(SensorInfo.SensorInfo[sensor_data.Port].Channels[channel].MaxCode) - Convert.ToDouble(SensorInfo.SensorInfo[sensor_data.Port].Channels[channel].MinCode)) * (SensorInfo.SensorInfo[sensor_data.Port].Channels[channel].MaxMeasurement - SensorInfo.SensorInfo[sensor_data.Port].Channels[channel].MinMeasurement) + SensorInfo.SensorInfo[sensor_data.Port].Channels[channel].MinMeasurement;
                            }
                            block_data.Items.Add(new BranoRaSample(measurements));
                            sample_start_time = sample_start_time.AddSeconds(SensorInfo.SensorInfo[sensor_data.Port].StorePeriod);
                            sample_level++;
                        }
                    }
                    // After the records come one checksum byte, then num_bytes zero bytes and a
                    // newline; FindByte records any other bytes met on the way as garbage items in
                    // block_data.
                    GetBytes(data, 1, timeout);
                    block_data.Items.Add(new BranoRaChecksum(data[0]));
                    sample_level++;

                    for (int garbage_char = 0; garbage_char < num_bytes; garbage_char++) FindByte(block_data, Convert.ToByte(0), timeout);
                    FindByte(block_data, Convert.ToByte('\n'), timeout);

                    // Only the low 8 bits of the sum are compared; for example a byte sum of 1000
                    // must match a received 232.
                    if (checksum % 256 != Convert.ToUInt32(data[0]))
                    {
                        // restart values 0 to 3 lead to a retry, so the fifth consecutive mismatch
                        // for a block ends the download.
                        if (restart > 3)
                        {
                            block_data.Items.Add(new BranoRaChecksumMismatch((byte)(checksum % 256)));
                            // The failed block, with its mismatch marker, is appended before both
                            // listeners are told; the thrown DeviceComParseException is then
                            // swallowed by the outer catch, so Download returns the partial data.
                            sensor_data.Items.AddRange(block_data.Items);
                            Exception mismatch = new DeviceComParseException("Checksum mismatch.  Expected " + checksum.ToString() + ", received " + Convert.ToUInt32(data[0]).ToString());
                            try
                            {
                                if (BlockComplete != null) BlockComplete(this, block_data, mismatch);
                                if (BlockCallback != null) BlockCallback(Device, block_data, mismatch);
                            }
                            catch (Exception fail)
                            {
                                Debug.log("Unhandled exception " + fail.Message + System.Environment.NewLine + fail.StackTrace);
                            }
                            throw mismatch;
                        }

                        // Repeat the command because checksum didn't match
                        block_data.Items.Clear();
                        // sample and sensor_time are unchanged, so the next pass sends the same
                        // request again.
                        restart++;
                    }
                    else
                    {
                        block_data.Items.Add(new BranoRaEndOfBlock());
                        restart = 0;
                        // A good block advances by its full sample count and time span regardless
                        // of how many events or missing samples it held.
                        sensor_time += sensor_sample_period;
                        sample += num_samples;
                        block++;
                        sensor_data.Items.AddRange(block_data.Items);
                    }

                    try
                    {
                        // Only a good block is handed on; a block to be asked for again is empty.
                        if (BlockCallback != null && restart == 0) BlockCallback(Device, block_data, null);
                    }
                    catch (Exception e)
                    {
                        Debug.log("Unhandled exception " + e.Message + System.Environment.NewLine + e.StackTrace);
                    }

                    // The socket is closed after each block and reopened at the top of the next
                    // pass.
                    if (Stream.GetType() == typeof(BranoRaIPPortStream)) ((BranoRaIPPortStream)Stream).CloseSocket();
                }

                // Print duration
                DateTime end_time = DateTime.Now;
                TimeSpan duration = end_time.Subtract(start_time);
                double total_ms = duration.TotalMilliseconds;
                Console.Write("Download took " + total_ms.ToString() + " milliseconds");
            }
            catch (Exception e)
            {
                // Only the exact DeviceComParseException type is swallowed; anything else is
                // logged and rethrown.
                if (e.GetType() != typeof(DeviceComParseException))
                {
                    Debug.log("Unexpected exception caught: " + e.Message + System.Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
            finally
            {
                try
                {
                    // Calls this class's End, which detaches the stream and decoder handlers.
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

            return sensor_data;
        }

        /// <summary>
        /// Runs under the same Stream lock as DataReceivedComplete, so once it finishes no handler
        /// call can still pick up the decoder; removing a newly built delegate works because
        /// delegates compare equal by target and method.
        /// </summary>
        public void End()
        {
            lock (Stream)
            {
                try
                {
                    Stream.DataReceived -= handler;
                }
                catch (Exception)
                {
                }
                if (this.decoder != null)
                {
                    try
                    {
                        this.decoder.Decoded -= new HTTPDecoder.DecodedDelegate(this.decoder_Decoded);
                    }
                    catch (Exception)
                    {
                    }
                    this.decoder = null;
                }
            }
        }

        /// <summary>
        /// The timeout is an idle limit: elapsed adds up time spent waiting but returns to zero
        /// whenever data arrived during a wait, and a DeviceComTimeoutException is thrown only when
        /// the list is still short and nothing arrived in the last wait. Abort is checked before
        /// and after every wait.
        /// </summary>
        private void WaitForBytes(int num_bytes, int milliseconds)
        {
            if (Abort) throw new Exception("Abort signal while waiting for line of data from device.");
            Int64 elapsed = 0;

            lock (this.wait_object)
            {
                this.data_arrived = true;
            }

            int n;
            lock (this.bytes)
            {
                n = this.bytes.Count;
            }
            while ((n < num_bytes) && (elapsed < milliseconds))
            {

                this.data_arrived = false;
                try
                {
                    Int64 start = System.DateTime.Now.Ticks;
                    lock (this.wait_object)
                    {
                        lock(this.bytes)
                        {
                            n = this.bytes.Count;
                        }
                        // The count is checked while holding wait_object, and decoder_Decoded
                        // appends before taking that lock to pulse, so a pulse cannot slip in
                        // between this check and the wait.
                        if(n < num_bytes) Monitor.Wait(this.wait_object, milliseconds);
                    }
                    Int64 end = System.DateTime.Now.Ticks;
                    // Ticks are converted to whole milliseconds.
                    elapsed += (end - start) / TimeSpan.TicksPerMillisecond;
                    lock (this.wait_object)
                    {
                        if (this.data_arrived) elapsed = 0;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                }

                if (Abort) throw new Exception("Abort signal while waiting for line of data from device.");
                lock (this.bytes)
                {
                    n = this.bytes.Count;
                }
            }
            if ((n < num_bytes) && (!this.data_arrived)) throw new DeviceComTimeoutException("Timed out while waiting for sensor data");
        }

        /// <summary>
        /// Drops bytes from the front of the list, recording each one as a garbage item, until the
        /// wanted byte is first, waiting for more data whenever the list runs empty; the matching
        /// byte is then removed too.
        /// </summary>
        private void FindByte(DeviceSensorData sensor_data, byte data, int milliseconds)
        {
            while (true)
            {
                lock (this.bytes)
                {
                    while (this.bytes.Count > 0)
                    {
                        if (this.bytes[0] == data) break;
                        sensor_data.Items.Add(new BranoRaGarbageByte(this.bytes[0]));
                        this.bytes.RemoveAt(0);
                    }
                    if (this.bytes.Count > 0) break;
                }
                
                WaitForBytes(1, milliseconds);
            }
            lock (this.bytes)
            {
                if(bytes.Count>0)
                    this.bytes.RemoveAt(0);
            }
        }

        /// <summary>
        /// Waits until size bytes are queued, then moves them in arrival order into data, which
        /// must hold at least size bytes.
        /// </summary>
        private void GetBytes(byte[] data, int size, int milliseconds)
        {
            WaitForBytes(size, milliseconds);
            lock (this.bytes)
            {
                for (int i = 0; i < size; i++)
                {
                    data[i] = this.bytes[0];
                    this.bytes.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Runs for each chunk the stream receives: the stream's own buffers are updated under its
        /// lock, and the raw bytes are then handed to the HTTP decoder outside it.
        /// </summary>
        private void DataReceivedComplete(Object sender, byte[] data, int offset, int size)
        {
            HTTPDecoder received_decoder;
            lock (Stream)
            {
                Stream.MoveReceivedToBinary(size);
                Stream.Consume(size);
                // Read under the lock: End may release the decoder once the lock is free.
                received_decoder = this.decoder;
            }
            if (received_decoder != null) received_decoder.Received(data, offset, size);
        }

        // Takes the decoded HTTP payload and puts the data into a list
        // for the other thread to consume later.
        private void decoder_Decoded(byte[] data, int offset, int size)
        {
            // An empty payload does not count as data arrival, but the waiting thread is still
            // pulsed below.
            if (size > 0)
            {
                lock (this.wait_object)
                {
                    this.data_arrived = true;

                }
            }

            
            lock (this.bytes)
            {
                for (int i = 0; i < size; i++)
                    this.bytes.Add(data[i + offset]);
            }
            lock (this.wait_object)
            {
                // Pulsed only after the bytes are in the list, so a woken waiter finds them when
                // it rechecks the count.
                Monitor.PulseAll(this.wait_object);

            }
        }
    }
}
