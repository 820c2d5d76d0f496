/*
 * Runs one request/response exchange with a device over a BranoRaStream. Start sends an HTTP GET,
 * and each received byte goes through DataReceivedComplete to an HTTPDecoder, whose
 * decoder_Decoded callback appends the text to a DeviceComVersion2nTokens store and pulses
 * wait_object. WaitForLine and WaitForTimeout block on that monitor until enough data arrives, the
 * reply stays silent too long, or Abort is set. Both Download implementations call Start, wait,
 * collect parse problems with AddError and CheckErrors, and call End and close an IP socket in a
 * finally block. The reboot command first runs the device-info exchange to get the serial number,
 * and the device-info exchange stores its parsed result in the cache.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;
namespace BranoRa {

    public abstract class DeviceComVersion2nData {
        private bool aborted;
        /// <summary>
        /// Monitor that waiting threads sleep on. Both the Abort setter and decoder_Decoded pulse
        /// it, so that waiters re-check their conditions.
        /// </summary>
        protected Object wait_object;
        private DeviceComVersion2n device;
        private BranoRaStream stream;

        public virtual bool Abort {
            get { return aborted; }
            // The pulse wakes a thread blocked in WaitForLine or WaitForTimeout straight away, so
            // it sees the flag and throws instead of sleeping out its timeout.
            set {
                aborted = value;
                lock (wait_object) {
                    Monitor.PulseAll(wait_object);
                }
            }

        }

        public abstract DeviceDownloadInfo Download(BranoRaStream stream, Cache<System.Type, DeviceDownloadInfo> cache);

        public DeviceComVersion2n Device { get { return device; } }

        public DeviceComVersion2nData(DeviceComVersion2n device) {
            aborted = false;
            // Created here, before any caller can set Abort, because the setter locks on it.
            wait_object = new Object();
            this.device = device;
            // Stays null until a Download implementation assigns the stream it was given, so Start
            // and End must only run after that.
            stream = null;
        }

        public BranoRaStream Stream {
            get {
                return stream;
            }
            protected set { stream = value; }
        }

        /// <summary>
        /// Read from application settings. DeviceComVersion2nDeviceInfo overrides it with its
        /// constructor argument.
        /// </summary>
        public virtual int Retries { get { return Properties.Settings.Default.DeviceIPDownloadRetries; } }

    }

    /// <summary>
    /// Sends a request to the device and splits the decoded reply into lines of tokens.
    /// </summary>
    public abstract class DeviceComVersion2nInfo : DeviceComVersion2nData {
        /// <summary>
        /// Replaced with an empty store on every Start, so lines from an earlier request never
        /// count toward the next wait.
        /// </summary>
        DeviceComVersion2nTokens tokens;

        /// <summary>
        /// Kept in a field so that End removes the same delegate instance that Start added.
        /// </summary>
        private BranoRaStreamDataReceivedEventHandler handler;

        /// <summary>
        /// Set by decoder_Decoded for a non-empty chunk and cleared by WaitForTimeout before each
        /// wait. It is accessed under wait_object.
        /// </summary>
        private bool data_arrived;
        List<string> errors;
        HTTPDecoder decoder;


        public DeviceComVersion2nInfo(DeviceComVersion2n device) : base(device) {
            handler = new BranoRaStreamDataReceivedEventHandler(DataReceivedComplete);
            errors = new List<string>();
        }

        /// <summary>
        /// Null and empty strings are dropped, so parsers can pass an empty message to mean that a
        /// line matched.
        /// </summary>
        protected void AddError(string e) {
            if (e != null && e.CompareTo("") != 0) {
                errors.Add(e);
            }
        }

        /// <summary>
        /// Joins all collected messages, each preceded by a newline, into one
        /// DeviceComParseException. Two errors A and B give "\nA\nB".
        /// </summary>
        protected void CheckErrors() {
            if (errors.Count != 0) {
                string s = "";
                for (int i = 0; i < errors.Count; i++) s += "\n" + errors[i];
                Exception e = new DeviceComParseException(s);
                throw e;
            }
        }

        public DeviceComVersion2nTokens Tokens { get { return tokens; } }

        /// <summary>
        /// The payload becomes the query string, so data {'I'} with size 1 sends "GET
        /// /request.htm?I HTTP/1.1\r\n\r\n".
        /// </summary>
        protected void Start(byte[] data, int size) {
            tokens = new DeviceComVersion2nTokens();
            decoder = new HTTPDecoder();
            // A new decoder per request starts in the HEADER state with an empty buffer.
            decoder.Decoded += new HTTPDecoder.DecodedDelegate(decoder_Decoded);

            // Under the stream lock, unread input is discarded before the handler is subscribed,
            // so stale bytes never reach the new decoder. Subscribing before Send means an
            // immediate reply is still caught.
            lock (Stream) {
                Stream.Consume(Stream.NumReceivable());
                Stream.ClearTextBoxes();
                Stream.DataReceived += handler;

                string req = "GET /request.htm?" + Encoding.ASCII.GetString(data, 0, size) + " HTTP/1.1\r\n\r\n";
                byte[] req_b = Encoding.ASCII.GetBytes(req);
                Stream.Send(req_b, req_b.Length);
            }
        }

        public void WaitForLine(int line, int milliseconds) {

            if (Abort) throw new Exception("Abort signal while waiting for line of data from device.");

            int num_lines = tokens.NumLines();
            long elapsed_milliseconds = 0;
            while (!(line < num_lines))
            {
                long start = DateTime.Now.Ticks;
                lock (wait_object)
                {
                    // This is rechecked under the lock because decoder_Decoded appends lines
                    // before taking the lock to pulse. A line that arrives between the loop test
                    // and Wait is therefore either seen here or followed by a pulse that lands
                    // while waiting.
                    if (line >= tokens.NumLines())
                        Monitor.Wait(wait_object, milliseconds);
                }
                long end = DateTime.Now.Ticks;
                // Ticks are converted to whole milliseconds, and each wait rounds down.
                elapsed_milliseconds += (end - start) / TimeSpan.TicksPerMillisecond;

                int next_num_lines = tokens.NumLines();
                if (num_lines < next_num_lines) elapsed_milliseconds = 0;
                num_lines = next_num_lines;

                if (Abort) throw new Exception("Abort signal while waiting for line of data from device.");

                // Times out only when a full silent period has passed and the line is still
                // missing.
                if (elapsed_milliseconds > milliseconds && num_lines <= line)
                    throw new DeviceComTimeoutException("Timeout while waiting for download from device");
            }
        }

        /// <summary>
        /// Returns only after the reply has been silent for a whole `milliseconds` period, because
        /// every wait that saw decoded data resets the count. It does not look at the content,
        /// which suits the reboot command whose reply is not parsed.
        /// </summary>
        protected void WaitForTimeout(int milliseconds) {

            if (Abort) throw new Exception("Abort signal while waiting for line of data from device.");

            long elapsed_milliseconds = 0;
            do {
                lock (wait_object) {
                    // The flag is checked after the wait rather than relying on the pulse. A chunk
                    // decoded just before Wait begins still resets the timer.
                    data_arrived = false;
                }

                long start = DateTime.Now.Ticks;
                lock (wait_object) {
                    Monitor.Wait(wait_object, milliseconds);
                }
                long end = DateTime.Now.Ticks;
                elapsed_milliseconds += (end - start) / TimeSpan.TicksPerMillisecond;

                if (data_arrived) elapsed_milliseconds = 0;

                if (Abort) throw new Exception("Abort signal while waiting for line of data from device.");

            } while (elapsed_milliseconds < milliseconds);
        }

        /// <summary>
        /// Stop listening to the stream and release the decoder.
        /// </summary>
        public void End() {

            // The decoder is released under the stream lock, so DataReceivedComplete sees either
            // the live decoder or null, never a half-released one.
            lock (Stream) {
                Stream.DataReceived -= handler;

                if (decoder != null) {
                    // A new delegate for the same method and target compares equal, so this
                    // removes the one that Start added.
                    decoder.Decoded -= new HTTPDecoder.DecodedDelegate(decoder_Decoded);
                    decoder = null;
                }
            }
        }
        /// <summary>
        /// Show received data and pass it to the decoder.
        /// </summary>
        protected void DataReceivedComplete(object sender, byte[] data, int offset, int size) {
            HTTPDecoder received_decoder;
            lock (Stream) {
                Stream.MoveReceivedToAscii(size);
                // Read under the lock: End may release the decoder once the lock is free.
                received_decoder = decoder;
            }
            // Decoding and token parsing run outside the stream lock, so the lock is not held
            // during the decoder callback.
            if (received_decoder != null) received_decoder.Received(data, offset, size);
        }

        /// <summary>
        /// Called by the decoder for each chunk body on the receiving thread. The tokens are
        /// appended before the pulse, so a woken waiter sees the new lines.
        /// </summary>
        protected void decoder_Decoded(byte[] data, int offset, int size) {

            // Only non-empty data marks activity for WaitForTimeout.
            if (size > 0) {
                lock (wait_object) {
                    data_arrived = true;
                }
            }

            tokens.Received(data, offset, size);
            lock (wait_object) {
                Monitor.PulseAll(wait_object);
            }

        }

        /// <summary>
        /// Splits FirmwareVersion on '.' and expects at least three parts. A third part containing
        /// "-T" counts as new. Otherwise a major version above 5 is new, and major 5 is new when
        /// the third part parses to 12 or more. For example, "5.0.12" is true, "5.0.11" is false
        /// and "6.1.0" is true.
        /// </summary>
        public bool isNewFirmware(DeviceInfo di) {

            bool newFirmware = false;
            int res, major, minor;
            string[] versionParts = di.FirmwareVersion.Split(new char[] { '.' });
            if (versionParts[2].IndexOf("-T") > -1) { // dev version i.e. dev2844-T12
                newFirmware = true;
            }
            else if (int.TryParse(versionParts[0], out res)) {
                major = res;
                if (major > 5) {
                    newFirmware = true;
                } // version 5....
                else if (major == 5) {
                    if (int.TryParse(versionParts[2], out res)) {
                        minor = res;
                        if (minor >= 12) {
                            newFirmware = true;
                        }
                    }
                }
            }

            return newFirmware;
        }
    }

    /// <summary>
    /// Sends the 'R' command with the device's serial number to switch it into bootloader mode.
    /// </summary>
    public class DeviceComVersion2nRebootToBootloader : DeviceComVersion2nInfo {


        public DeviceComVersion2nRebootToBootloader(DeviceComVersion2n device) : base(device) {

        }

        /// <summary> Reboot the device into bootloader mode. </summary>
        /// <returns> null value. </returns>
        public override DeviceDownloadInfo Download(BranoRaStream stream, Cache<Type, DeviceDownloadInfo> cache) {
            DeviceInfo di = null;
            Stream = stream;

            try {
                //We need to tell the device what serial number to go into bootloader mode
                DeviceComVersion2nDeviceInfo devInstance = new DeviceComVersion2nDeviceInfo(Device);
                // Runs the device-info exchange on the same stream. That exchange may be answered
                // from the cache, and its finally block closes an IP socket even then, so the
                // socket is reopened below.
                di = (DeviceInfo)devInstance.Download(stream, cache);

                if (!DeviceTypeCompatible.Test(di.DeviceType, DeviceType.TV2a))
                    throw new Exception("This device does not the reboot command");

                if (stream.GetType() == typeof(BranoRaIPPortStream)) ((BranoRaIPPortStream)Stream).OpenSocket();
                int milliseconds = 3*1000;
                // The payload is 11 bytes: 'R' followed by the serial number as exactly 10 ASCII
                // digits, left-padded with zeros. Serial "1234" becomes "R0000001234".
                byte[] data = new byte[11];
                data[0] = Convert.ToByte('R');

                string padded;
                try {
                    // Parsing to UInt32 and back drops leading zeros and rejects serials that are
                    // not a number in UInt32 range.
                    padded = Convert.ToUInt32(di.SerialNumber).ToString().PadLeft(10, '0');
                } catch (Exception e) {
                    throw new Exception("Error parsing device serial number " + di.SerialNumber.ToString() + Environment.NewLine+ e.Message);
                }
                
                System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
                byte[] bytes = encoding.GetBytes(padded);
                if (bytes.Length > 10) throw new Exception("Device serial number " + di.SerialNumber.ToString() + " doesn't fit into 10 digits.");
                if (bytes.Length < 10) throw new Exception("Padding of device serial number " + di.SerialNumber.ToString() + " failed to produce 10 digits");
                for (int i = 0; i < bytes.Length; i++) data[1 + i] = bytes[i];
                Start(data, 11);
                // Waits until the device has been silent for 3 seconds; the reply is not parsed.
                WaitForTimeout(milliseconds);
                CheckErrors();
            } catch (Exception e) {
                // Parse exceptions are swallowed here and the method returns null. Any other
                // exception is logged and rethrown.
                if (e.GetType() != typeof(DeviceComParseException)) {
                    Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
                    throw;
                }
            } finally {
                try {
                    End();
                } catch (Exception e) {
                    Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
                }
                try {
                    // The socket is closed in every case, matching the OpenSocket call above.
                    if (Stream.GetType() == typeof(BranoRaIPPortStream)) ((BranoRaIPPortStream)Stream).CloseSocket();
                } catch (Exception e) {
                    Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
                }
            }

            return null;
        }
    }

    public class DeviceComVersion2nDeviceInfo : DeviceComVersion2nInfo {

        int _retries;

        /// <summary>
        /// retries defaults to -1, and Retries returns it as given instead of the settings value.
        /// </summary>
        public DeviceComVersion2nDeviceInfo(DeviceComVersion2n device, int retries = -1) : base(device)
        {
            _retries = retries;
        }

        public override int Retries { get { return _retries;  } }

        /// <summary> Download device info from device. </summary>
        /// <returns> The device info. </returns>
        public override DeviceDownloadInfo Download(BranoRaStream stream, Cache<Type, DeviceDownloadInfo> cache) {
            DeviceType device_type = DeviceType.Unknown;
            DeviceInfo di = null;
            Stream = stream;

            try {
                DeviceDownloadInfo ddi;
                // A cached DeviceInfo is returned without any I/O. The finally block still runs
                // End and closes an IP socket.
                if (cache.TryGetValue(typeof(DeviceInfo), out ddi)) {
                    return (DeviceInfo)ddi;
                }

                if (stream.GetType() == typeof(BranoRaIPPortStream)) ((BranoRaIPPortStream)Stream).OpenSocket();

                int milliseconds = 3*1000;

                di = new DeviceInfo();

                string error_percentage = "";

                byte[] data = new byte[1];

                data[0] = Convert.ToByte('I');
                Start(data, 1);
                // Waits for the five reply lines that the checks below read: a "ThermaViewer" or
                // "ThermaViewer2" line with the firmware version, then "Serial <sn>", "<n> ports",
                // "<n> channels" and "<n> bytes memory".
                WaitForLine(4, milliseconds);

                int line = 0;
                ComTokenProcessor2n ctn = new ComTokenProcessor2n(Tokens);

                // Each check sets its message first and clears it only on a full match, so
                // AddError records exactly the lines that failed and every line is checked even
                // after an earlier one fails.
                error_percentage = "Expected line " + line + " to contain \"ThermaViewer <firmware version>\"\n";

                if (Tokens.NumTokens(line) == 2) {
                    if (Tokens.GetToken(line, 0).CompareTo("ThermaViewer") == 0) {
                        device_type = DeviceType.TV1;
                        di.FirmwareVersion = Tokens.GetToken(line, 1);
                        error_percentage = "";
                    }
                    else if (Tokens.GetToken(line, 0).CompareTo("ThermaViewer2") == 0) {
                        device_type = DeviceType.TV2a;
                        di.FirmwareVersion = Tokens.GetToken(line, 1);
                        error_percentage = "";
                    }
                }

                AddError(error_percentage);
                line++;
                error_percentage = "Expected line " + line + " to contain \"Serial <serial number>\"\n";

                if (Tokens.NumTokens(line) == 2) {
                    if (Tokens.GetToken(line, 0).CompareTo("Serial") == 0) {
                        di.SerialNumber = Tokens.GetToken(line, 1);
                        error_percentage = "";
                    }
                }

                AddError(error_percentage);
                line++;
                error_percentage = "Expected line " + line + " to contain \"<number> ports\"\n";

                if (Tokens.NumTokens(line) == 2) {
                    if (Tokens.GetToken(line, 1).CompareTo("ports") == 0) {
                        try {
                            // A token that Convert.ToInt32 cannot parse is caught and leaves the
                            // error message in place.
                            di.NumPorts = Convert.ToInt32(Tokens.GetToken(line, 0));
                            error_percentage = "";
                        }
                        catch (Exception) { }
                    }
                }

                AddError(error_percentage);
                line++;
                error_percentage = "Expected line " + line + " to contain \"<number> channels\"\n";

                if (Tokens.NumTokens(line) == 2) {
                    if (Tokens.GetToken(line, 1).CompareTo("channels") == 0) {
                        try {
                            di.NumChannels = Convert.ToInt32(Tokens.GetToken(line, 0));
                            error_percentage = "";
                        }
                        catch (Exception) { }
                    }
                }

                AddError(error_percentage);
                line++;
                error_percentage = "Expected line " + line + " to contain \"<number> bytes memory\"\n";
                if (Tokens.NumTokens(line) == 3) {
                    if (Tokens.GetToken(line, 1).CompareTo("bytes") == 0 && Tokens.GetToken(line, 2).CompareTo("memory") == 0) {
                        try {
                            di.MemorySize = Convert.ToInt32(Tokens.GetToken(line, 0));
                            error_percentage = "";
                        }
                        catch (Exception) { }
                    }
                }

                AddError(error_percentage);
                line++;

                // Throws one DeviceComParseException listing all failed lines, before the device
                // type is set or anything is cached.
                CheckErrors();

                di.DeviceType = device_type;

                // Only a fully parsed result is cached, so later calls with the same cache skip
                // the request.
                cache.Add(typeof(DeviceInfo), di);

            } catch (Exception e) {
                // A parse error reaches the caller too, so a partly filled di is never returned.
                if (e.GetType() != typeof(DeviceComParseException))
                    Debug.log("Unexpected exception caught while downloading from " + Stream.DevicePort.Address + ": " + e.Message + Environment.NewLine + e.StackTrace);
                throw;
            } finally {
                try {
                    End();
                } catch (Exception e) {
                    Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
                }
                try {
                    if (Stream.GetType() == typeof(BranoRaIPPortStream)) ((BranoRaIPPortStream)Stream).CloseSocket();
                } catch (Exception e) {
                    Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
                }
            }

            DeviceData dbe = DeviceDatabase.Instance.Get(di, false);

            return di;
        }
    }
}
