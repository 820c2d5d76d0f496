/*
 * Provides the shared base for serial and socket device streams and picks the concrete stream for
 * a DevicePort. The base class declares the open, send, peek, consume and receive contract that
 * subclasses fill in, raises DataReceived and DataSent, and mirrors traffic into optional
 * textboxes: sent bytes as ASCII, received bytes as hex. Received chunks are also kept in a
 * byte-array history, so MoveReceivedToAscii and MoveReceivedToBinary can later shift a given
 * number of bytes out of the hex view into an ASCII or binary view. Textbox work from other
 * threads is marshaled to the UI thread with Invoke or BeginInvoke. Streams compare equal when
 * they share concrete type and DevicePort.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.IO.Ports;

namespace BranoRa
{
    /// <summary>
    /// Carries no message or data; the type alone signals the timeout.
    /// </summary>
    public class BranoRaStreamTimeoutException : Exception
    {
        public BranoRaStreamTimeoutException() : base() { }
    }

    /// <summary>
    /// Handlers get the stream's buffer, with the valid range given by offset and size. The socket
    /// stream reuses that buffer for its next read, so a handler that keeps the data has to copy
    /// it.
    /// </summary>
    public delegate void BranoRaStreamDataReceivedEventHandler(object sender, byte[] data, int offset, int size);
    public delegate void BranoRaStreamDataSentEventHandler(object sender, byte[] data, int size);

    // Abstract: base class for serial port and socket stream code
    public abstract class BranoRaStream : IEquatable<BranoRaStream>
    {
        public abstract void Open();
        public abstract void Close();
        public abstract void Send(byte[] data, int size);

        public abstract int NumReceivable();
        public abstract void Receive(byte[] data, int size);
        public abstract string Receive(int size);
        public abstract void Peek(byte[] data, int size);
        public abstract void Consume(int size);

        // Textbox support
        System.Windows.Forms.TextBox _send_textbox, _receive_textbox, _receive_ascii_textbox, _receive_binary_textbox;
        /// <summary>
        /// Shared with subclasses; it identifies the connection and decides equality and the hash
        /// code.
        /// </summary>
        protected DevicePort device_port;
        public event BranoRaStreamDataReceivedEventHandler DataReceived;
        public event BranoRaStreamDataSentEventHandler DataSent;

        /// <summary>
        /// Delegate types matching the textbox methods; they are used to re-run those methods on
        /// the UI thread.
        /// </summary>
        private delegate void AddCallback(System.Windows.Forms.TextBox textbox, string s);
        private delegate string GetCallback(System.Windows.Forms.TextBox textbox);
        private delegate void RemoveCallback(System.Windows.Forms.TextBox textbox, int count);
        private delegate void MoveReceivedToAsciiCallback(int count);
        private delegate void MoveReceivedToBinaryCallback(int count);

        // Raw binary buffer to allow sync with other textbox, if required
        private object _receive_buffer_lock;
        /// <summary>
        /// History of received chunks, each one a copy, oldest first, kept in step with the hex
        /// text in the receive textbox. The Move methods consume it, and it is replayed when the
        /// receive textbox is swapped.
        /// </summary>
        private List<byte[]> _receive_buffer;

        /// <summary>
        /// Each handler is rebuilt from its method name as an instance method of target, so it
        /// calls target's own method of that name rather than the original handler object. That
        /// method must exist on target's type with a matching signature, or CreateDelegate throws.
        /// </summary>
        public void CopyEventHandlers(BranoRaStream target)
        {
            foreach (BranoRaStreamDataReceivedEventHandler d in DataReceived.GetInvocationList())
            {
                System.Reflection.MethodInfo mi = d.Method;
                Delegate del = Delegate.CreateDelegate(typeof(BranoRaStreamDataReceivedEventHandler), target, mi.Name);
                target.DataReceived += (BranoRaStreamDataReceivedEventHandler)del;
            }

            foreach (BranoRaStreamDataSentEventHandler d in DataSent.GetInvocationList())
            {
                System.Reflection.MethodInfo mi = d.Method;
                Delegate del = Delegate.CreateDelegate(typeof(BranoRaStreamDataSentEventHandler), target, mi.Name);
                target.DataSent += (BranoRaStreamDataSentEventHandler)del;
            }
        }

        public BranoRaStream(DevicePort device_port)
        {
            this.device_port = device_port;
            this.DataReceived = null;
            this.DataSent = null;
            _send_textbox = null;
            _receive_textbox = null;
            _receive_buffer_lock = new object();
            _receive_buffer = new List<byte[]>();
            _receive_ascii_textbox = null;
            _receive_binary_textbox = null;
        }

        public DevicePort DevicePort
        {
            get { return device_port; }
        }

        public System.Windows.Forms.TextBox SendTextBox
        {
            get { return _send_textbox; }
            set { _send_textbox = value; }
        }

        public System.Windows.Forms.TextBox ReceiveTextBox
        {
            get { return _receive_textbox; }
            set
            {
                // Setting the same box again returns early, so its text isn't replayed twice.
                if (_receive_textbox == value)
                    return;

                lock (_receive_buffer_lock)
                {
                    // The history is detached before ClearReceiveText empties it. Each chunk is
                    // then re-added through AddReceiveText, which writes it to the new box and
                    // rebuilds the history; the lock is re-entrant, so that nested call doesn't
                    // deadlock.
                    List<byte[]> copy = _receive_buffer;
                    _receive_buffer = new List<byte[]>();

                    _receive_textbox = value;
                    ClearReceiveText();

                    if (copy != null)
                        for (int n = 0; n < copy.Count; n++)
                            AddReceiveText(copy[n], 0, copy[n].Length);
                }
            }
        }

        public System.Windows.Forms.TextBox ReceiveAsciiTextBox
        {
            get { return _receive_ascii_textbox; }
            set { _receive_ascii_textbox = value; }
        }

        public System.Windows.Forms.TextBox ReceiveBinaryTextBox
        {
            get { return _receive_binary_textbox; }
            set { _receive_binary_textbox = value; }
        }

        public void ClearTextBoxes()
        {
            ClearSendText();
            ClearReceiveText();
            ClearReceiveAsciiText();
            ClearReceiveBinaryText();
        }


        // Methods to add text to the textbox, providing synchronization using BeginInvoke
        private string GetText(System.Windows.Forms.TextBox textbox)
        {
            if (textbox == null)
                return "";

            // Invoke is used rather than BeginInvoke because the caller needs the text back; the
            // call blocks until the UI thread answers.
            if (textbox.InvokeRequired)
            {
                GetCallback d = new GetCallback(GetText);
                return (string)textbox.Invoke(d, new object[] { textbox });
            }
            else if (!textbox.IsDisposed)
                return textbox.Text;
            else
                return "";
        }

        private void AddText(System.Windows.Forms.TextBox textbox, string s)
        {
            if (textbox == null)
                return;

            // Off the UI thread the append is queued with BeginInvoke and this method returns at
            // once, so the text appears later but in queue order.
            if (textbox.InvokeRequired)
            {
                AddCallback d = new AddCallback(AddText);
                textbox.BeginInvoke(d, new object[] { textbox, s });
            }
            else if (!textbox.IsDisposed)
                LogTextBox.Append(textbox, s);
        }

        // Public methods to add text
        public void AddSendText(string s)
        {
            AddText(_send_textbox, s);
        }

        public void AddReceiveText(byte[] buffer, int offset, int size)
        {
            lock (_receive_buffer_lock)
            {
                // Each byte becomes two hex digits and a dash, e.g. bytes 0x41 0x0A give "41-0A-".
                // One byte is therefore three characters, the width RemoveReceiveText assumes.
                AddText(_receive_textbox, BitConverter.ToString(buffer, offset, size) + "-");

                // The bytes are copied because the caller's buffer may be reused for the next
                // read.
                byte[] data = new byte[size];
                for (int n = 0; n < size; n++)
                    data[n] = buffer[n + offset];
                _receive_buffer.Add(data);
            }
        }

        public void AddReceiveAsciiText(string s)
        {
            AddText(_receive_ascii_textbox, s);
        }

        public void AddReceiveBinaryText(string s)
        {
            AddText(_receive_binary_textbox, s);
        }

        protected void RaiseDataReceivedComplete(object sender, byte[] data, int offset, int size)
        {
            // With no subscriber, everything queued in the stream is consumed, so unclaimed data
            // doesn't pile up.
            if (DataReceived != null)
                DataReceived(sender, data, offset, size);
            else
                Consume(NumReceivable());
        }

        protected void RaiseDataSent(object sender, byte[] data, int size)
        {
            // Sent bytes are shown as ASCII, not hex.
            AddSendText(Encoding.ASCII.GetString(data, 0, size));

            if (DataSent != null)
                DataSent(sender, data, size);
        }

        // Methods to remove text from the textbox, providing synchronization using BeginInvoke
        private void RemoveText(System.Windows.Forms.TextBox textbox, int count)
        {
            if (textbox == null || count == 0)
                return;

            if (textbox.InvokeRequired)
            {
                RemoveCallback d = new RemoveCallback(RemoveText);
                textbox.BeginInvoke(d, new object[] { textbox, count });
            }
            else if (!textbox.IsDisposed)
            {
                // A negative count clears everything, and so does a count at or past the text
                // length. Otherwise the first count characters are dropped, e.g. "41-0A-42-" with
                // count 6 leaves "42-".
                if (count < 0)
                    textbox.ResetText();
                else if (count >= textbox.TextLength)
                    textbox.ResetText();
                else
                    textbox.Text = textbox.Text.Substring(count);
            }
        }

        // Public methods to remove text
        protected void RemoveSendText(int count)
        {
            RemoveText(_send_textbox, count);
        }

        public void ClearSendText()
        {
            RemoveSendText(-1);
        }

        protected void RemoveReceiveText(int count)
        {
            // Bytes are two hex digits, plus 1 for separator character
            RemoveText(_receive_textbox, 3 * count);
        }

        public void ClearReceiveText()
        {
            // In RemoveReceiveText, -1 becomes -3 characters, which is still negative, so the box
            // is cleared. The history is emptied too, so the Move methods stay in step with the
            // text.
            RemoveReceiveText(-1);

            lock (_receive_buffer_lock)
            {
                if (_receive_buffer != null)
                    _receive_buffer.Clear();
            }
        }

        protected void RemoveReceiveAsciiText(int count)
        {
            RemoveText(_receive_ascii_textbox, count);
        }

        public void ClearReceiveAsciiText()
        {
            RemoveReceiveAsciiText(-1);
        }

        protected void RemoveReceiveBinaryText(int count)
        {
            // Bytes are two hex digits, plus 1 for separator character
            RemoveText(_receive_binary_textbox, 3 * count);
        }

        public void ClearReceiveBinaryText()
        {
            RemoveReceiveBinaryText(-1);
        }

        // Methods
        // Transfers text from an uninterpreted buffer to a textbox showing received data as ASCII
        public void MoveReceivedToAscii(int count)
        {
            // Without a receive textbox nothing is done, and the history is left as it is.
            if (_receive_textbox == null)
                return;

            // With no ASCII box, the bytes' hex text is simply dropped and the history isn't
            // consumed.
            if (_receive_ascii_textbox == null)
                RemoveReceiveText(count);
            else
            {
                // Re-runs itself on the UI thread, so the textbox edits and the history removal
                // happen there in order.
                if (ReceiveTextBox.InvokeRequired)
                {
                    MoveReceivedToAsciiCallback d = new MoveReceivedToAsciiCallback(MoveReceivedToAscii);
                    ReceiveTextBox.BeginInvoke(d, new object[] { count });
                }
                else if (!_receive_ascii_textbox.IsDisposed && !_receive_textbox.IsDisposed)
                {
                    // count is in bytes. The hex text shrinks by 3 * count characters, and the
                    // same bytes are then taken from the history chunk by chunk.
                    RemoveReceiveText(count);
                    while (count != 0)
                    {
                        lock (_receive_buffer_lock)
                        {
                            if (_receive_buffer.Count == 0)
                            {
                                break;
                            }

                            byte[] data = _receive_buffer[0];
                            _receive_buffer.RemoveAt(0);

                            int n = data.Length;
                            // A chunk longer than what is left is split, and its tail is put back
                            // first. For example, chunks of 5 and 4 bytes with count 7 take all 5,
                            // then 2 of the 4, leaving a 2-byte chunk. A negative count never
                            // splits a chunk and never reaches zero, so every chunk moves until
                            // the history is empty.
                            if (count > 0 && data.Length > count)
                            {
                                byte[] data2 = new byte[data.Length - count];
                                Array.Copy(data, count, data2, 0, data2.Length);
                                _receive_buffer.Insert(0, data2);
                                n = count;
                            }

                            // ASCII decoding turns bytes above 127 into '?'.
                            string s = Encoding.ASCII.GetString(data, 0, n);
                            AddText(_receive_ascii_textbox, s);
                            count -= n;
                        }
                    }
                }
            }
        }
        // Transfers text from an uninterpreted buffer to a textbox showing received data as binary
        public void MoveReceivedToBinary(int count)
        {
            // Follows the same walk as MoveReceivedToAscii, but each chunk is written as
            // BitConverter hex, e.g. "41-0A", with no dash after the last byte.
            if (_receive_textbox == null)
                return;

            if (_receive_binary_textbox == null)
                RemoveReceiveText(count);
            else
            {
                if (ReceiveTextBox.InvokeRequired)
                {
                    MoveReceivedToBinaryCallback d = new MoveReceivedToBinaryCallback(MoveReceivedToBinary);
                    ReceiveTextBox.BeginInvoke(d, new object[] { count });
                }
                else if (!_receive_binary_textbox.IsDisposed && !_receive_textbox.IsDisposed)
                {
                    RemoveReceiveText(count);
                    while (count != 0)
                    {
                        lock (_receive_buffer_lock)
                        {
                            if (_receive_buffer.Count == 0)
                            {
                                break;
                            }

                            byte[] data = _receive_buffer[0];
                            _receive_buffer.RemoveAt(0);

                            int n = data.Length;
                            if (count > 0 && data.Length > count)
                            {
                                byte[] data2 = new byte[data.Length - count];
                                Array.Copy(data, count, data2, 0, data2.Length);
                                _receive_buffer.Insert(0, data2);
                                n = count;
                            }

                            string s = BitConverter.ToString(data, 0, n);
                            AddText(_receive_binary_textbox, s);
                            count -= n;
                        }
                    }
                }
            }
        }

        #region IEquatable<BranoRaStream> Members

        public bool Equals(BranoRaStream other)
        {
            // Two streams are equal only when they are the same concrete class on the same
            // DevicePort, so two separately created streams for one port compare equal.
            if (other == null || GetType() != other.GetType() || DevicePort != other.DevicePort)
                return false;
            return true;
        }
        public override bool  Equals(object obj)
        {
            // base.Equals(null) on an instance is false, so comparing with null gives false.
            if (obj == null) return base.Equals(obj);

            return Equals(obj as BranoRaStream);
        }

        public static bool operator ==(BranoRaStream stream_1, BranoRaStream stream_2)
        {
            // If one is null, but not both, return false.
            if (((object)stream_1) == null)
                return object.Equals(stream_1, stream_2);
            else
                return stream_1.Equals(stream_2);
        }

        public static bool operator !=(BranoRaStream stream_1, BranoRaStream stream_2)
        {
            if (((object)stream_1) == null)
                return !object.Equals(stream_1, stream_2);
            else
                return !stream_1.Equals(stream_2);
        }

        /// <summary>
        /// Hashes only the DevicePort, which is consistent with Equals, so streams can key
        /// dictionaries and sets by port.
        /// </summary>
        public override int GetHashCode()
        {
            return this.DevicePort.GetHashCode();
        }

        #endregion
    }

    public class BranoRaStreamFactory
    {
        private object lock_object;
        private  Dictionary<DevicePort, BranoRaStream> new_dictionary;



        private BranoRaStreamFactory()
        {
            lock_object = new object();
            new_dictionary = new Dictionary<DevicePort, BranoRaStream>();
         
        
        }

        // Singleton pattern - thread safe
        private static object syncRoot = new Object();
        /// <summary>
        /// volatile so that the double check in Instance sees a fully constructed factory from
        /// another thread.
        /// </summary>
        private static volatile BranoRaStreamFactory instance = null;

        public static BranoRaStreamFactory Instance
        {
            get
            {
                // Checked both before and inside the lock. The lock is taken only while no
                // instance exists, and the second check stops two threads from each creating one.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new BranoRaStreamFactory();
                    }
                }

                return instance;
            }
        }

        // GetBranoRaStream is supposed to return a unique BranoRaStream for a given DevicePort.
        // Currently, a new stream is created for every call, but that will have different
        // timeouts, etc. if e.g. host and BranoRa open concurrent connections.
        public static BranoRaStream GetBranoRaStream(DevicePort device_port)
        {
            // Serial ports get a BranoRaComPortStream. IP ports get a socket stream with no
            // socket, which connects only when Open and OpenSocket are called. Any other
            // connection type throws NotImplementedException.
            if (device_port.Connection == DevicePort.ConnectionType.Serial)
            {
                BranoRaComPortStream ret = new BranoRaComPortStream(device_port);

                return ret;
            }
            else if(device_port.Connection == DevicePort.ConnectionType.IP)
            {
                BranoRaIPPortStream ret = new BranoRaIPPortStream(device_port, null);

                return ret;
            }

            throw new NotImplementedException();
         }
    }
}
