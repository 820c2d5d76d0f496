/*
 * Serial-port implementation of BranoRaStream. Open parses the device address into port settings,
 * opens a SafeSerialPort and starts a background thread that polls the port, strips backslash
 * escapes and appends the remaining bytes to a shared receive buffer. Callers drain that buffer
 * with NumReceivable, Peek, Consume and Receive, and write with Send. Both threads lock this
 * object around the port and the buffer. Only the receive thread closes the port: Close signals
 * it, then waits until it has set the port to null.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO.Ports;

namespace BranoRa
{
    /// <summary>
    /// Byte stream over a serial port; incoming bytes reach callers only through the receive buffer
    /// that the receive thread fills.
    /// </summary>
    public class BranoRaComPortStream : BranoRaStream
    {
        /// <summary>
        /// Taken in Open and left held after a successful open; Close releases it, and every
        /// failure path in Open releases it before rethrowing.
        /// </summary>
        private Mutex mutex;
        private String portName;
        private int baudRate;
        private StopBits stopBits;
        private Parity parityBits;
        private SafeSerialPort comPort;
        private int timeout;
        /// <summary>
        /// Holds boxed bytes in arrival order, with escapes already removed; the receive thread
        /// appends under lock(this), and Consume removes from the front.
        /// </summary>
        private System.Collections.ArrayList receiveBuffer;
        private Thread receive_thread;
        /// <summary>
        /// Set by the receive thread when it starts and cleared in its finally block; Open spins on
        /// it so it returns only once the thread is running.
        /// </summary>
        private bool running;
        /// <summary>
        /// Set by Close; the receive thread checks it under the lock before each poll and each
        /// read, and exits when it is true.
        /// </summary>
        private bool abort;

        /// <summary>
        /// These defaults stay in force for any fields the address string leaves out; for example,
        /// an address of just "COM3" opens at 19200 baud, one stop bit, no parity.
        /// </summary>
        public BranoRaComPortStream(DevicePort device_port) : base(device_port)
        {
            mutex = new Mutex();

            portName = "COM1";
            baudRate = 19200;
            stopBits = StopBits.One;
            parityBits = Parity.None;
            comPort = null;
            timeout = 5000;
            receiveBuffer = new System.Collections.ArrayList();
            receive_thread = null;

            running = false;
            abort = false;
        }

        /// <summary>
        /// Reports the rate parsed by the last Open, or 19200 before any Open.
        /// </summary>
        public int BaudRate
        {
            get
            {
                return baudRate;
            }
        }

        /// <summary>
        /// Opens the port named by the device address, in the form PORT:BAUD:STOP:PARITY. Trailing
        /// fields may be omitted, as in "COM2:9600"; a field is read only when all the fields
        /// before it are present.
        /// </summary>
        public override void Open()
        {
            // A non-null receive_thread means an earlier Open succeeded and Close has not yet run.
            if (receive_thread != null)
                throw new Exception("Attempted to open a stream that is already open.");

            mutex.WaitOne();

            try
            {
                // Example: "COM4:115200:1.5:Even" gives port COM4, 115200 baud, OnePointFive stop
                // bits and even parity.
                String[] parameters = device_port.Address.Split(':');

                if (parameters.Count() == 0)
                    throw new Exception("Unrecognized address: " + device_port?.ToString() + ", need form PORT:BAUD:STOP:PARITY");

                portName = parameters[0];

                if (parameters.Count() > 1)
                {
                    // Convert.ToInt32 throws on a non-numeric field; the outer catch then releases
                    // the mutex and rethrows.
                    baudRate = Convert.ToInt32(parameters[1]);

                    if (parameters.Count() > 2)
                    {
                        // Stop bits must match one of these four strings exactly, or Open fails.
                        if (parameters[2].CompareTo("0") == 0)
                            stopBits = StopBits.None;
                        else if (parameters[2].CompareTo("1") == 0)
                            stopBits = StopBits.One;
                        else if (parameters[2].CompareTo("1.5") == 0)
                            stopBits = StopBits.OnePointFive;
                        else if (parameters[2].CompareTo("2") == 0)
                            stopBits = StopBits.Two;
                        else
                            throw new Exception("Invalid stop bits specified: " + parameters[2]);

                        if (parameters.Count() > 3)
                        {
                            // Parity names are matched case-sensitively; an unrecognised name does
                            // not throw and leaves parityBits at its previous value.
                            if (parameters[3].CompareTo("Even") == 0)
                                parityBits = Parity.Even;
                            else if (parameters[3].CompareTo("Mark") == 0)
                                parityBits = Parity.Mark;
                            else if (parameters[3].CompareTo("None") == 0)
                                parityBits = Parity.None;
                            else if (parameters[3].CompareTo("Odd") == 0)
                                parityBits = Parity.Odd;
                            else if (parameters[3].CompareTo("Space") == 0)
                                parityBits = Parity.Space;
                        }
                    }
                }

                try
                {
                    lock (this)
                    {
                        // Data bits are always 8.
                        comPort = new SafeSerialPort(portName, baudRate, parityBits, 8, stopBits);

				        comPort.ReadTimeout = timeout;
                        comPort.WriteTimeout = timeout;
                        comPort.ErrorReceived += new SerialErrorReceivedEventHandler(comPort_ErrorReceived);
                        comPort.Disposed += new EventHandler(comPort_Disposed);
                        // This later assignment replaces the 5000 ms set just above, so the port
                        // opens with a 3000 ms read timeout; the receive thread sets 250 ms before
                        // each read.
                        comPort.ReadTimeout = 3000;
                        comPort.Open();
                    }
                }
                catch (Exception e)
                {
                    String error_string = "Caught exception " + e.Message + Environment.NewLine + e.StackTrace;
                    Debug.log(error_string);

                    // comPort is cleared under the lock because the receive thread reads it under
                    // the same lock.
                    lock (this)
                    {
                        comPort = null;
                    }

                    throw new Exception("Unable to open port " + portName + ".  Error: " + e.Message);
                }

                try
                {
                    // Both flags are reset before the thread starts so that a running flag left
                    // over from an earlier session cannot end the wait below early.
                    running = false;
                    abort = false;
                    receive_thread = new Thread(receive);
                    receive_thread.Name = "COMPORT " + this.DevicePort.Address + " Receive Thread";
                    receive_thread.Start();

                    // Polls every 125 ms until the receive thread has set running.
                    while (!running)
                        Thread.Sleep(125);
                }
                catch (Exception e)
                {
                    String error_string = "Caught exception " + e.Message + Environment.NewLine + e.StackTrace;
                    Debug.log(error_string);

                    // If the thread could not be started, the port is closed here, because no
                    // receive thread exists to close it.
                    try
                    {
                        GC.SuppressFinalize(comPort.BaseStream);

                        try
                        {
                            comPort.Close();
                        }
                        catch
                        { }

                        comPort = null;
                    }
                    catch (Exception e2)
                    {
                        Debug.log(e2.Message + Environment.NewLine + e2.StackTrace);
                    }

                    throw new Exception("Unable to open port " + portName + ".  Error: " + e.Message);
                }
            }
            catch (Exception)
            {
                // Releasing can itself throw, for example when this thread does not own the mutex,
                // so errors here are ignored and the original exception is rethrown.
                try
                {
                    mutex.ReleaseMutex();
                }
                catch
                {
                }

                throw;
            }
        }

        /// <summary>
        /// Stops the receive thread, discards unread data, waits for the port to be released, then
        /// releases the mutex taken by Open.
        /// </summary>
        public override void Close()
        {
            try
            { 
                if (receive_thread != null)
                {
                    try
                    {
                        abort = true;

                        // Join gives the thread up to 3000 ms to notice abort; Abort is attempted
                        // only if setting the flag or joining throws.
                        receive_thread.Join(3000);
                    }
                    catch
                    {
                        try
                        {
                            receive_thread.Abort();
                        }
                        catch (Exception e)
                        {
                            Debug.log(e.Message + Environment.NewLine + e.StackTrace);
                        }
                    }

                    receive_thread = null;
                }

                // Any bytes that callers have not consumed are discarded.
                receiveBuffer = new System.Collections.ArrayList();

                // The receive thread's finally block closes the port and sets comPort to null, so
                // this wait ends once the port is fully closed. If the port was never opened,
                // comPort is already null and the loop ends at once.
                while (true)
                {
                    lock (this)
                    {
                        if (comPort == null)
                        {
                            break;
                        }
                    }

                    Thread.Sleep(125);
                }
            }
            catch (Exception)
            {
                try
                {
                    mutex.ReleaseMutex();
                }
                catch
                {
                }

                throw;
            }

            try
            {
                mutex.ReleaseMutex();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the first size bytes under the lock shared with the receive thread, then raises
        /// DataSent outside the lock.
        /// </summary>
        public override void Send(byte[] data, int size)
        {
            lock (this)
            {
                comPort.Write(data, 0, size);
            }

            RaiseDataSent(this, data, size);
        }

        /// <summary>
        /// Counts only bytes that remain after escape removal.
        /// </summary>
        public override int NumReceivable()
        {
            return receiveBuffer.Count;
        }

        /// <summary>
        /// Receive is Peek followed by Consume: it copies the oldest size bytes into data and then
        /// removes them. Asking for more bytes than are buffered throws and leaves the buffer
        /// unchanged.
        /// </summary>
        public override void Receive(byte[] data, int size)
        {
            if (size > NumReceivable())
                throw new Exception("Receive called with size " + Convert.ToString(size) + " with " + Convert.ToString(NumReceivable()) + " receivable");

            Peek(data, size);
            Consume(size);
        }

        public override String Receive(int size)
        {
            if (size > NumReceivable())
                throw new Exception("Receive called with size " + Convert.ToString(size) + " with " + Convert.ToString(NumReceivable()) + " receivable");

            byte[] data = new byte[size];

            Peek(data, size);
            Consume(size);

            // Each byte is decoded as ASCII, so a byte above 127 becomes a replacement character.
            return Encoding.ASCII.GetString(data, 0, size);
        }

        /// <summary>
        /// Copies the oldest size bytes without removing them; data must hold at least size bytes.
        /// </summary>
        public override void Peek(byte[] data, int size)
        {
            if (size > NumReceivable())
                throw new Exception("Peek called with size " + Convert.ToString(size) + " with " + Convert.ToString(NumReceivable()) + " receivable");

            lock (this)
            {
                for (int ii = 0; ii < size; ii++)
                    data[ii] = (byte)receiveBuffer[ii];
            }
        }

        /// <summary>
        /// Drops the oldest size bytes, usually after a Peek of the same size.
        /// </summary>
        public override void Consume(int size)
        {
            if (size > NumReceivable())
                throw new Exception("Consume called with size " + Convert.ToString(size) + " with " + Convert.ToString(NumReceivable()) + " receivable");

            lock (this)
            {
                receiveBuffer.RemoveRange(0, size);
            }
        }

        /// <summary>
        /// Body of the receive thread. It loops until the port is gone or closed or abort is set,
        /// reading one byte at a time while bytes are waiting. Each kept byte goes both to
        /// receiveBuffer and to a 256-byte chunk that is passed to AddReceiveText and
        /// RaiseDataReceivedComplete.
        /// </summary>
        public void receive()
        {
            byte new_byte = 0;
            // Escape state carries over between reads, so a backslash and the byte after it are
            // handled correctly even when they arrive in separate polls.
            bool escaped = false;
            int actual;

            byte[] buffer = new byte[256];
            int buffer_pos = 0;

            try
            {
                running = true;

                while (true)
                {
                    lock (this)
                    {
                        if (comPort == null || !comPort.IsOpen || abort)
                            return;

                        actual = comPort.BytesToRead;
                    }

                    // When the port is idle, any partly filled chunk is flushed first, so
                    // listeners see a message once the line goes quiet, without waiting for 256
                    // bytes.
                    if (actual == 0)
                    {
                        if (buffer_pos > 0)
                        {
                            AddReceiveText(buffer, 0, buffer_pos);
                            RaiseDataReceivedComplete(this, buffer, 0, buffer_pos);

                            buffer_pos = 0;
                        }

                        try
                        {
                            Thread.Sleep(250);
                        }
                        catch (ThreadAbortException e)
                        {
                            Console.WriteLine(e.ToString());
                            return;
                        }
                        catch (Exception e)
                        {
                            e.ToString();
                        }

                        continue;
                    }

                    lock (this)
                    {
                        // These conditions are checked again because Close may have set abort
                        // during the sleep or the previous poll.
                        if (comPort == null || !comPort.IsOpen || abort)
                            return;

                        comPort.ReadTimeout = 250;

                        try
                        {
                            new_byte = (byte)comPort.ReadByte();
                        }
                        catch (ThreadAbortException e)
                        {
                            Debug.log(e.ToString());
                            return;
                        }
                        catch (Exception e)
                        {
                            e.ToString();
                        }

                        bool skip = false;

                        // A backslash starts an escape and is dropped. A second backslash is kept
                        // as a literal and ends the escape. Any other byte after a backslash is
                        // dropped along with it. Example: bytes \ x A leave only A; bytes \ \
                        // leave one \.
                        if (new_byte == (byte)'\\')
                        {
                            if (!escaped)
                            {
                                escaped = true;
                                skip = true;
                            }
                            else
                                escaped = false;
                        }
                        else if (escaped)
                        {
                            escaped = false;
                            skip = true;
                        }

                        if (!skip)
                        {
                            receiveBuffer.Add(new_byte);
                            buffer[buffer_pos++] = new_byte;
                        }
                    }


                    // A chunk is sent here when the 256-byte buffer is full; partial chunks are
                    // sent from the idle branch above.
                    if (buffer_pos >= buffer.Length || actual == 0)
                    {
                        AddReceiveText(buffer, 0, buffer_pos);
                        RaiseDataReceivedComplete(this, buffer, 0, buffer_pos);

                        buffer_pos = 0;
                    }
                }
            }
            catch (ThreadAbortException e2)
            {
                Debug.log(e2.ToString() + Environment.NewLine + e2.StackTrace);
            }
            catch (Exception e3)
            {
                String error_string = e3.Message + Environment.NewLine + e3.StackTrace;
                Debug.log(error_string);
            }
            finally
            {
                // The handlers are removed and the port is closed here, on every exit path, and
                // the short sleeps around Close spread out the teardown. Setting comPort to null
                // last is the signal that the Close loop waits for.
                lock (this)
                {
                    if (comPort != null)
                    {
                        try
                        {
                            comPort.ErrorReceived -= new SerialErrorReceivedEventHandler(comPort_ErrorReceived);
                            comPort.Disposed -= new EventHandler(comPort_Disposed);
                        }
                        catch
                        {
                        }

                        Thread.Sleep(125);

                        try
                        {
                            comPort.Close();
                        }
                        catch
                        {
                        }

                        Thread.Sleep(125);
                    }

                    comPort = null;
                    running = false;
                }
            }
        }

        /// <summary>
        /// Subscribed in Open and unsubscribed when the receive thread ends; serial errors are
        /// received here without any action.
        /// </summary>
        void comPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
        }

        void comPort_Disposed(object sender, EventArgs e)
        {
        }
    }
}
