/*
 * Downloads the stored samples for one sensor port in blocks of at most 1500, first fetching
 * device and sensor info if the caller did not supply them. A DataReceived handler copies every
 * incoming byte into the shared bytes list and pulses wait_object. The download thread takes bytes
 * from the head of that list through WaitForBytes, FindByte and GetBytes. Each block is requested
 * with a 22-byte ASCII command, decoded channel by channel and checked against a trailing checksum
 * byte; once it matches, it is appended to sensor_data with its markers. A parse error ends the
 * download early and returns what was gathered, and the finally block detaches the handler through
 * End.
 */
using System;
using System.Collections.Generic;

namespace BranoRa
{
    public class DeviceComVersion2SensorData : DeviceComVersion2Data
    {
        /* Events */

        public delegate void BlockCompleteEventHandler(DeviceComVersion2SensorData sender, DeviceSensorData block_data, Exception e);
        /// <summary>
        /// Raised only when a block still fails its checksum after its retries, just before the
        /// parse exception is thrown.
        /// </summary>
        public event BlockCompleteEventHandler BlockComplete;

        /* Private members. */
        private BranoRaStreamDataReceivedEventHandler handler;
        /// <summary>
        /// Set by the receive handler whenever bytes arrive; WaitForBytes uses it to restart its
        /// timeout.
        /// </summary>
        private bool data_arrived;
        /// <summary>
        /// Receive buffer shared by the stream's receive callback and the download thread; every
        /// access locks the list itself.
        /// </summary>
        private List<byte> bytes;
        private DeviceDownloadCallbackDelegate block_callback;
        private DeviceInfo device_info;
        private DeviceSensorInfoList sensor_info;

        /// <summary>
        /// Collects the items of every accepted block. Download returns it even when a parse error
        /// cut the download short.
        /// </summary>
        private DeviceSensorData sensor_data;

        /* Public methods. */
        public DeviceComVersion2SensorData(DeviceComVersion2 device, DeviceDownloadCallbackDelegate block_callback, int port, DateTime start, int num_samples) : base(device)
        {
            // num_samples here is the total to download; Download splits it into blocks.
            sensor_data = new DeviceSensorData(port, start, num_samples);
            handler = new BranoRaStreamDataReceivedEventHandler(DataReceivedComplete);
            BlockComplete = null;
            BlockCallback = block_callback;
            DeviceInfo = null;
            SensorInfo = null;
        }

        public DeviceInfo DeviceInfo
        {
            get
            {
                return device_info;
            }
            set
            {
                device_info = value;
            }
        }

        public DeviceSensorInfoList SensorInfo
        {
            get
            {
                return sensor_info;
            }
            set
            {
                sensor_info = value;
            }
        }

        public DeviceDownloadCallbackDelegate BlockCallback
        {
            get
            {
                return block_callback;
            }
            private set
            {
                block_callback = value;
            }
        }

        public void AddError(String e)
        {
            // Turns any non-empty message into a DeviceComParseException; null or an empty string
            // is ignored.
            if (e != null && e.CompareTo("") != 0)
                throw new DeviceComParseException(e);
        }

        private string GetComAddress(BranoRaComPortStream stream, int new_baud)
        {
            // Replaces the second colon-separated field with new_baud and keeps everything from
            // the next colon on. Example: "COM3:9600:x" gives i = 4 and end = ":x", so with 115200
            // the result is "COM3:115200:x". "COM3" has no colon and becomes "COM3:115200".
            string address = stream.DevicePort.Address;
            string end = "";
            int i = address.IndexOf(":");
            if (i > 0)
            {
                int j = address.Substring(i + 1).IndexOf(":");
                if (j > 0)
                    end = address.Substring(i + 1 + j);
                address = address.Substring(0, i);
            }
            return address + ":" + new_baud.ToString() + end;
        }

        public override DeviceDownloadInfo Download(
            BranoRaStream stream,
            Cache<Type, DeviceDownloadInfo> cache)
        {
            // Stored so that End, the receive handler and the byte helpers all use the same
            // stream.
            Stream = stream;

            try
            {
                // num_blocks counts accepted blocks. block_count counts checksum retries of the
                // current block, and zero means a first attempt. Both also label the send log.
                int num_blocks = 0;
                int num_samples_so_far = 0;
                int block_count = 0;
                // Offset in seconds from the requested start to the current block; it grows by one
                // block's duration after each accepted block.
                uint seconds_since_start = 0;

                DateTime dl_start = DateTime.Now;

                bytes = new List<byte>();

                if (Abort)
                    throw new Exception("Abort signal while waiting for line of data from device.");

                // Info the caller supplied is reused. Otherwise it is fetched here, before the
                // receive handler is attached, so those replies are not copied into the sample
                // buffer.
                if (DeviceInfo == null)
                {
                    DeviceComVersion2DeviceInfo di = new DeviceComVersion2DeviceInfo(Device);
                    DeviceInfo = (DeviceInfo)di.Download(stream, cache);
                }

                if (Abort)
                    throw new Exception("Abort signal while waiting for line of data from device.");

                if (SensorInfo == null)
                {
                    DeviceComVersion2SensorInfo ds = new DeviceComVersion2SensorInfo(Device);
                    SensorInfo = (DeviceSensorInfoList)ds.Download(stream, cache);
                }

                lock (Stream)
                {
                    // Discards anything already pending and clears the text logs before attaching
                    // the handler, so the first block starts from an empty buffer.
                    Stream.Consume(Stream.NumReceivable());
                    Stream.DataReceived += handler;
                    Stream.ClearReceiveBinaryText();
                    Stream.ClearReceiveText();
                    Stream.ClearSendText();
                }

                while (num_samples_so_far < sensor_data.NumSamples)
                {
                    if (Abort)
                        throw new Exception("Abort signal while waiting for line of data from device.");

                    // StorePeriod is in seconds between samples, since the timestamps below add it
                    // with AddSeconds.
                    int sample_period = sensor_info.SensorInfo[sensor_data.Port].StorePeriod;

                    DateTime block_start = new DateTime(sensor_data.Start.Ticks);
                    // A block holds at most 1500 samples, and the last block is trimmed to what
                    // remains. Example: 4000 samples give blocks of 1500, 1500 and 1000.
                    int num_samples = 1500;
                    int num_garbage_blocks = 0;

                    if (num_samples > sensor_data.NumSamples - num_samples_so_far)
                        num_samples = sensor_data.NumSamples - num_samples_so_far;

                    // Now the block's length in seconds, added to seconds_since_start once the
                    // block is accepted. Example: a StorePeriod of 60 with 1500 samples moves the
                    // next block's start on by 90000 s.
                    sample_period *= num_samples;

                    block_start = block_start.Add(TimeSpan.FromSeconds(seconds_since_start));
                    DeviceSensorData block_data = new DeviceSensorData(sensor_data.Port, block_start, num_samples);

                    int timeout = 3000;

                    // Request layout: 'd', port+1 as two digits, month, day, two-digit year minus
                    // 2000, hour, minute, second, a six-digit sample count and '\n', all ASCII, 22
                    // bytes in total. Characters are taken from the end of each string, so a value
                    // wider than its slot keeps only its low digits. Example: port 0 and 1500
                    // samples are sent as "01" and "001500".
                    string property = (sensor_data.Port + 1).ToString("00");
                    byte[] buffer = new byte[22];
                    buffer[0] = Convert.ToByte('d');
                    buffer[1] = Convert.ToByte(property[property.Length - 2]);
                    buffer[2] = Convert.ToByte(property[property.Length - 1]);

                    property = block_start.Month.ToString("00");
                    buffer[3] = Convert.ToByte(property[property.Length - 2]);
                    buffer[4] = Convert.ToByte(property[property.Length - 1]);

                    property = block_start.Day.ToString("00");
                    buffer[5] = Convert.ToByte(property[property.Length - 2]);
                    buffer[6] = Convert.ToByte(property[property.Length - 1]);

                    property = (block_start.Year - 2000).ToString("00");
                    buffer[7] = Convert.ToByte(property[property.Length - 2]);
                    buffer[8] = Convert.ToByte(property[property.Length - 1]);

                    property = block_start.Hour.ToString("00");
                    buffer[9] = Convert.ToByte(property[property.Length - 2]);
                    buffer[10] = Convert.ToByte(property[property.Length - 1]);

                    property = block_start.Minute.ToString("00");
                    buffer[11] = Convert.ToByte(property[property.Length - 2]);
                    buffer[12] = Convert.ToByte(property[property.Length - 1]);

                    property = block_start.Second.ToString("00");
                    buffer[13] = Convert.ToByte(property[property.Length - 2]);
                    buffer[14] = Convert.ToByte(property[property.Length - 1]);

                    property = num_samples.ToString("000000");
                    buffer[15] = Convert.ToByte(property[property.Length - 6]);
                    buffer[16] = Convert.ToByte(property[property.Length - 5]);
                    buffer[17] = Convert.ToByte(property[property.Length - 4]);
                    buffer[18] = Convert.ToByte(property[property.Length - 3]);
                    buffer[19] = Convert.ToByte(property[property.Length - 2]);
                    buffer[20] = Convert.ToByte(property[property.Length - 1]);

                    buffer[21] = Convert.ToByte('\n');

                    lock (Stream)
                    {
                        // Labels this request in the send log with the block number and retry
                        // count. The binary receive log is cleared so it holds only this block's
                        // reply.
                        Stream.AddSendText(Environment.NewLine + num_blocks.ToString() + ", " + block_count.ToString() + ": ");
                        Stream.ClearReceiveBinaryText();
                        Stream.Send(buffer, 22);
                    }

                    int sample_size = 0;
                    int error_index = -1;

                    // sample_size becomes the total bits of all channels. error_index ends as the
                    // index of a 16-bit signed channel, whose values carry the event and
                    // missing-sample codes.
                    foreach (DeviceSensorChannelInfo c in sensor_info.SensorInfo[sensor_data.Port].Channels)
                    {
                        sample_size += c.Bits;
                        if (c.Bits == 16 && c.Signed)
                            error_index = sensor_info.SensorInfo[sensor_data.Port].Channels.IndexOf(c);
                    }

                    // Without such a channel no code can be read, so the download stops with a
                    // parse error; the catch at the end returns the partial data.
                    if (error_index == -1)
                    {
                        sensor_data.Items.AddRange(block_data.Items);
                        throw new DeviceComParseException("At least 1 channel must be 16 bit signed!");
                    }

                    // Example: two 16-bit channels give 32 bits, so each sample is 4 bytes.
                    sample_size /= 8;

                    // Bytes before the '+' that opens the reply are recorded in block_data as
                    // garbage; a timeout throws.
                    FindByte(block_data, Convert.ToByte('+'), timeout);

                    // Only the first attempt at a block gets a start marker; retries after a
                    // checksum mismatch do not.
                    if (block_count == 0)
                    {
                        block_data.Items.Add(new BranoRaStartOfBlock());
                        num_garbage_blocks++;
                    }

                    byte[] sample = new byte[sample_size];
                    int[] code = new int[sensor_info.SensorInfo[sensor_data.Port].Channels.Count];
                    double[] converted = new double[sensor_info.SensorInfo[sensor_data.Port].Channels.Count];

                    int byte_i = 0;
                    // Sum of every sample byte in this block, compared modulo 256 with the
                    // trailing checksum byte.
                    uint checksum = 0;

                    DateTime last_sample_time = block_start;

                    // sample_index is advanced inside the loop body, not in the header, because
                    // some event records count toward num_samples and others do not.
                    for (int sample_index = 0; sample_index < num_samples; )
                    {
                        GetBytes(sample, sample_size, timeout);

                        byte_i = 0;
                        // Each channel is read big-endian over Bits/8 bytes, then sign-extended
                        // when the channel is Signed and its top bit is set. Example: a signed
                        // 16-bit 0xFFFF reads as 65535; bit 15 is set, so it becomes 65535 - 65536
                        // = -1.
                        for (int c = 0; c < sensor_info.SensorInfo[sensor_data.Port].Channels.Count; c++)
                        {
                            code[c] = 0;
                            for (int b = 0; b < sensor_info.SensorInfo[sensor_data.Port].Channels[c].Bits / 8; b++)
                            {
                                code[c] <<= 8;
                                checksum += sample[byte_i];
                                code[c] += Convert.ToInt32(sample[byte_i++]);
                            }
                            if (sensor_info.SensorInfo[sensor_data.Port].Channels[c].Signed &&
                                (code[c] & (1 << (sensor_info.SensorInfo[sensor_data.Port].Channels[c].Bits - 1))) != 0)
                                code[c] = -(1 << sensor_info.SensorInfo[sensor_data.Port].Channels[c].Bits) + code[c];
                        }

                        bool get_next_sample = false;
                        int missing_samples = 0;

                        if (code[error_index] == -1)
                        {
                            /* Missing sample. */
                            missing_samples = code[error_index];
                        }

                        // A code that matches an event constant adds an event record instead of a
                        // sample. Test end and alarm start/end are stamped one store period before
                        // last_sample_time, and the other events at last_sample_time. Events never
                        // advance last_sample_time.
                        if (code[error_index] == BranoRaTestEnd.Alarm)
                        {
                            get_next_sample = true;
                            block_data.Items.Add(new BranoRaTestEnd(last_sample_time.AddSeconds(-sensor_info.SensorInfo[sensor_data.Port].StorePeriod)));
                        }

                        if (code[error_index] == BranoRaAlarmStart.channel0)
                        {
                            get_next_sample = true;
                            block_data.Items.Add(new BranoRaAlarmStart(last_sample_time.AddSeconds(-sensor_info.SensorInfo[sensor_data.Port].StorePeriod), 0));
                        }

                        if (code[error_index] == BranoRaAlarmStart.channel1)
                        {
                            get_next_sample = true;
                            block_data.Items.Add(new BranoRaAlarmStart(last_sample_time.AddSeconds(-sensor_info.SensorInfo[sensor_data.Port].StorePeriod), 1));
                        }

                        if (code[error_index] == BranoRaAlarmEnd.channel0)
                        {
                            get_next_sample = true;
                            block_data.Items.Add(new BranoRaAlarmEnd(last_sample_time.AddSeconds(-sensor_info.SensorInfo[sensor_data.Port].StorePeriod), 0));
                        }

                        if (code[error_index] == BranoRaAlarmEnd.channel1)
                        {
                            get_next_sample = true;
                            block_data.Items.Add(new BranoRaAlarmEnd(last_sample_time.AddSeconds(-sensor_info.SensorInfo[sensor_data.Port].StorePeriod), 1));
                        }

                        if (code[error_index] == BranoRaSensorChange.Alarm)
                        {
                            get_next_sample = true;
                            block_data.Items.Add(new BranoRaSensorChange(last_sample_time));
                        }

                        // These five events also increment sample_index, so after the decrement
                        // and the final increment below each uses up one sample slot. The earlier
                        // events leave sample_index unchanged.
                        if (code[error_index] == BranoRaLastReview.Alarm)
                        {
                            get_next_sample = true;
                            sample_index++;
                            block_data.Items.Add(new BranoRaLastReview(last_sample_time));
                        }

                        if (code[error_index] == BranoRaACOff.Alarm)
                        {
                            get_next_sample = true;
                            sample_index++;
                            block_data.Items.Add(new BranoRaACOff(last_sample_time));
                        }

                        if (code[error_index] == BranoRaACOn.Alarm)
                        {
                            get_next_sample = true;
                            sample_index++;
                            block_data.Items.Add(new BranoRaACOn(last_sample_time));
                        }

                        if (code[error_index] == BranoRaDoorOpen.Alarm)
                        {
                            get_next_sample = true;
                            sample_index++;
                            block_data.Items.Add(new BranoRaDoorOpen(last_sample_time));
                        }

                        if (code[error_index] == BranoRaDoorClosed.Alarm)
                        {
                            get_next_sample = true;
                            sample_index++;
                            block_data.Items.Add(new BranoRaDoorClosed(last_sample_time));
                        }

                        // An event leaves sample_index adjusted as described above. Otherwise,
                        // because && binds tighter than ||, a code from -32759 to -32734 + 2 *
                        // NumChannels (with two channels, -32730), or exactly -32768, is recorded
                        // as a missing sample and still advances the time by one store period.
                        if (get_next_sample)
                        {
                            num_garbage_blocks++;
                            sample_index--;
                        }
                        else if (code[error_index] >= -32759 &&
                                 code[error_index] <= -32734 + 2 * device_info.NumChannels ||
                                 code[error_index] == -32768)
                        {
                            block_data.Items.Add(new BranoRaMissingSample(code[error_index]));
                            num_garbage_blocks++;
                            last_sample_time = last_sample_time.AddSeconds(sensor_info.SensorInfo[sensor_data.Port].StorePeriod);
                        }
                        else
                        {
                            // Maps each code linearly from the channel's code range to its
                            // measurement range. Example: MinCode 0, MaxCode 1000, MinMeasurement
                            // -40, MaxMeasurement 60 and code 500 give 0.5 * 100 - 40 = 10.
                            for (int index = 0; index < sensor_info.SensorInfo[sensor_data.Port].Channels.Count; index++)
                            {
                                converted[index] = (code[index] - (double)sensor_info.SensorInfo[sensor_data.Port].Channels[index].MinCode) /
                                        ((double)sensor_info.SensorInfo[sensor_data.Port].Channels[index].MaxCode - (double)sensor_info.SensorInfo[sensor_data.Port].Channels[index].MinCode) *
                                        (sensor_info.SensorInfo[sensor_data.Port].Channels[index].MaxMeasurement - sensor_info.SensorInfo[sensor_data.Port].Channels[index].MinMeasurement) +
                                        sensor_info.SensorInfo[sensor_data.Port].Channels[index].MinMeasurement;
                            }

                            block_data.Items.Add(new BranoRaSample(converted));
                            last_sample_time = last_sample_time.AddSeconds(sensor_info.SensorInfo[sensor_data.Port].StorePeriod);
                            num_garbage_blocks++;
                        }
                        sample_index++;
                    }

                    // After the samples, the device sends one checksum byte, then sample_size zero
                    // bytes, then "\r\n". FindByte logs anything else in between as garbage.
                    GetBytes(sample, 1, timeout);
                    block_data.Items.Add(new BranoRaChecksum(sample[0]));
                    num_garbage_blocks++;

                    for (int max_index = 0; max_index < sample_size; max_index++)
                        FindByte(block_data, Convert.ToByte(0), timeout);

                    FindByte(block_data, Convert.ToByte('\r'), timeout);
                    FindByte(block_data, Convert.ToByte('\n'), timeout);

                    // A checksum failure retries the same block. When block_count is 0 to 3 the
                    // block is cleared and requested again, so the fifth mismatch in a row keeps
                    // the items, notifies listeners with the error and throws.
                    if ((checksum % 256) != sample[0])
                    {
                        if (block_count > 3)
                        {
                            block_data.Items.Add(new BranoRaChecksumMismatch((byte)(checksum % 256)));

                            sensor_data.Items.AddRange(block_data.Items);

                            Exception e = new DeviceComParseException("Checksum mismatch.  Expected " + checksum.ToString() + ", received " + sample[0].ToString());

                            try
                            {
                                if (BlockComplete != null)
                                    BlockComplete(this, block_data, e);

                                if (BlockCallback != null)
                                    BlockCallback(Device, block_data, e);
                            }
                            catch (Exception e2)
                            {
                                Debug.log("Unhandled exception " + e2.Message + Environment.NewLine + e2.StackTrace);
                            }

                            // The parse exception is caught at the end of Download, so the caller
                            // gets sensor_data with the failing block included.
                            throw e;
                        }
                        else
                        {
                            block_data.Items.Clear();
                            block_count++;
                        }
                    }
                    else
                    {
                        // A match resets the retry count and moves the start offset and the sample
                        // total past this block.
                        block_data.Items.Add(new BranoRaEndOfBlock());
                        block_count = 0;
                        seconds_since_start += (uint)sample_period;
                        num_samples_so_far += num_samples;
                        num_blocks++;
                        sensor_data.Items.AddRange(block_data.Items);
                    }

                    // Runs after every pass, including a retried one, in which case block_data has
                    // just been cleared. Callback errors are logged and do not stop the download.
                    try
                    {
                        if (BlockCallback != null)
                            BlockCallback(Device, block_data, null);
                    }
                    catch (Exception e)
                    {
                        Debug.log("Unhandled exception " + e.Message + Environment.NewLine + e.StackTrace);
                    }
                }

                DateTime dl_end = DateTime.Now;
                TimeSpan timer = dl_end.Subtract(dl_start);
                double minutes = timer.TotalMilliseconds;
                System.Console.Write("Download took " + minutes.ToString() + " milliseconds");
            }
            catch (Exception e)
            {
                // Parse errors end the download quietly with partial data; timeouts, aborts and
                // all other exceptions are logged and rethrown.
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
                    // Always detaches the receive handler, even after a failure.
                    End();
                }
                catch (Exception e)
                {
                    Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
                }
            }

            return this.sensor_data;
        }

        public void End()
        {
            // Detaches the receive handler under the same stream lock that was held when it was
            // attached.
            lock (Stream)
            {
                Stream.DataReceived -= handler;
            }
        }

        private void WaitForBytes(int num_bytes, int milliseconds)
        {
            // Blocks until the buffer holds num_bytes or no data has arrived for milliseconds. The
            // count restarts whenever data arrives, so milliseconds limits silence rather than
            // total time. Abort is checked before the loop and after each wait.
            if (Abort)
                throw new Exception("Abort signal while waiting for line of data from device.");

            Int64 ms = 0;

            lock (wait_object)
            {
                data_arrived = true;
            }

            int x;

            lock (bytes)
            {
                x = bytes.Count;
            }

            while (x < num_bytes && ms < milliseconds)
            {
                data_arrived = false;

                try
                {
                    Int64 start = DateTime.Now.Ticks;

                    lock (wait_object)
                    {
                        lock (bytes)
                        {
                            x = bytes.Count;
                        }

                        if (x < num_bytes)
                        {
                            // Waits for a pulse from the receive handler or for the full timeout.
                            // The count is checked while holding wait_object, and the handler
                            // pulses under that lock, so a pulse sent after the check cannot be
                            // missed.
                            System.Threading.Monitor.Wait(wait_object, milliseconds);
                        }
                    }

                    Int64 now = DateTime.Now.Ticks;

                    // Ticks are 100 ns each, so dividing by 10000 gives milliseconds.
                    ms += (now - start) / 10000;

                    lock (wait_object)
                    {
                        // Any data that arrived during the wait resets the silence counter to
                        // zero.
                        if (data_arrived)
                            ms = 0;
                    }
                }
                catch (Exception e)
                {
                    // Errors during the wait are printed, and the loop carries on.
                    System.Console.WriteLine(e.ToString());
                }

                if (Abort)
                    throw new Exception("Abort signal while waiting for line of data from device.");

                lock (bytes)
                {
                    x = bytes.Count;
                }
            }

            // Throws only when the buffer is still short and the last wait saw no data.
            if (x < num_bytes && !data_arrived)
                throw new DeviceComTimeoutException("Timed out while waiting for sensor data");
        }

        private void FindByte(
            DeviceSensorData sensor_data,
            byte data,
            int milliseconds)
        {
            // Drops bytes up to the first one equal to data, recording each as a garbage item in
            // the sensor_data parameter, which hides the field. While the buffer is empty it waits
            // for more input. It then removes the matched byte itself. A timeout or abort from
            // WaitForBytes ends the search with an exception.
            while (true)
            {
                lock (bytes)
                {
                    while (bytes.Count > 0)
                    {
                        if (bytes[0] == data)
                            break;

                        sensor_data.Items.Add(new BranoRaGarbageByte(bytes[0]));
                        bytes.RemoveAt(0);
                    }

                    if (bytes.Count > 0)
                        break;
                }

                WaitForBytes(1, milliseconds);
            }

            lock (bytes)
            {
                if (bytes.Count > 0)
                    bytes.RemoveAt(0);
            }
        }

        private void GetBytes(
            byte[] data,
            int size,
            int milliseconds)
        {
            // Waits for size bytes, then moves them from the head of the buffer into data in
            // arrival order; data must hold at least size bytes.
            WaitForBytes(size, milliseconds);

            lock (bytes)
            {
                for (int i = 0; i < size; i++)
                {
                    data[i] = bytes[0];
                    bytes.RemoveAt(0);
                }
            }
        }

        void DataReceivedComplete(object sender, byte[] data, int offset, int size)
        {
            // Runs on the stream's receive side. It passes size to the stream's
            // MoveReceivedToBinary and Consume under the stream lock, appends the new bytes to the
            // buffer and wakes every waiter.
            lock (Stream)
            {
                Stream.MoveReceivedToBinary(size);
                Stream.Consume(size);
            }

            // A zero-size notification still pulses the waiters but does not count as data
            // arriving.
            if (size > 0)
            {
                lock (wait_object)
                {
                    data_arrived = true;
                }
            }

            lock (bytes)
            {
                for (int i = 0; i < size; i++)
                    bytes.Add(data[i + offset]);
            }

            lock (wait_object)
            {
                System.Threading.Monitor.PulseAll(wait_object);
            }
        }
    }
}
