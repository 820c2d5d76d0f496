/*
 * Carries a device connection over TCP in one of two modes. When given a socket, the stream reads
 * from it at once, and Open, Close, OpenSocket and CloseSocket leave it alone until that socket
 * fails. When given none, Open starts a receive thread that waits on _sync until OpenSocket
 * connects to the device's address and client port and pulses the monitor; CloseSocket and Close
 * undo this. The receive thread appends incoming bytes to a list guarded by lock(this), which
 * Peek, Consume and Receive read from the front. It also feeds the base class's textbox and event
 * hooks.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Collections;

namespace BranoRa
{
    /***************
     * BranoRaIPPortStream - derived from BranoRaStream
     * 
     * This class adds support for sockets.
     *  
     */
    public class BranoRaIPPortStream : BranoRaStream
    {
        /// <summary>
        /// Monitor for _socket, _thread and _abort. Wait and PulseAll on it wake the receive thread
        /// whenever the socket is set or cleared.
        /// </summary>
        private object _sync;
        /// <summary>
        /// Stop flag for the receive loop. It is set before the socket is closed, so the woken
        /// thread exits instead of waiting again.
        /// </summary>
        private bool _abort;
        private Thread _thread;
        private bool _server;
        private Socket _socket;
        /// <summary>
        /// True while the stream runs on a socket it was given; Open, Close, OpenSocket and
        /// CloseSocket then leave the socket and thread alone. It turns false once that socket
        /// fails or is dropped.
        /// </summary>
        private bool _always_open;
        /// <summary>
        /// Received bytes not yet consumed, oldest first, stored as boxed byte objects. This list
        /// is guarded by lock(this), not by _sync.
        /// </summary>
        private ArrayList _receive_buffer;

        public BranoRaIPPortStream(DevicePort device_port, Socket socket)
            : base(device_port)
        {
            _sync = new object();
            _abort = false;
            _thread = null;
            _server = false;
            _receive_buffer = new ArrayList();

            if (socket != null)
            {
                _socket = socket;
                _always_open = true;
                StartThread();
                // Only shutdown closes such a socket, which ends the receive thread.
                BranoRaExit.AddCallback(delegate { _abort = true; socket.Close(); });
            }
            else
            {
                _socket = null;
                _always_open = false;
            }
        }

        public override void Open()
        {
            if (!_always_open)
            {
                lock (_sync)
                {
                    // Nothing is done when a connected socket and a live, unaborted receive thread
                    // already exist. Otherwise everything is torn down and a fresh thread is
                    // started, which still needs OpenSocket to supply a connection.
                    if (_socket != null && _socket.Connected &&
                        _thread != null && _thread.IsAlive && !_abort)
                        return;
                }

                Close();
                StartThread();
            }
        }

        public override void Close()
        {
            if (!_always_open)
            {
                CloseSocket();
                JoinThread();
            }

            // Pending bytes are discarded in both modes, so data not yet consumed is lost on
            // Close.
            lock (this)
                _receive_buffer.Clear();
        }

        public override void Send(byte[] data, int size)
        {
            lock (_sync)
            {
                // Held under _sync so OpenSocket or CloseSocket can't swap or close the socket
                // during the send.
                _socket.Send(data, size, SocketFlags.None);
            }

            // Raised only after Socket.Send returns; a send that throws raises nothing.
            RaiseDataSent(this, data, size);
        }

        public void OpenSocket()
        {
            if(!_always_open)
            {
                lock (_sync)
                { 
                    if (_socket != null && _socket.Connected)
                        return; 
                }

                // Any stale socket is closed first. The new socket is built outside the lock, so a
                // slow connect doesn't block the receive thread or senders.
                CloseSocket();

                Socket tmp_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IAsyncResult ar = tmp_socket.BeginConnect(device_port.Address,
                    Properties.Settings.Default.DeviceIPv4ClientPort, null, null);
                // DeviceIPTimeout is in seconds; e.g. a value of 5 waits up to 5000 ms. The wait
                // result is ignored, and Connected alone decides success.
                ar.AsyncWaitHandle.WaitOne(Properties.Settings.Default.DeviceIPTimeout * 1000, true);
                if (!tmp_socket.Connected)
                {
                    try { tmp_socket.Close(); }
                    catch { }

                    throw new Exception("Connection timeout to " + device_port.Address.ToString() + ":" +
                        Properties.Settings.Default.DeviceIPv4ClientPort.ToString());
                }

                lock (_sync)
                { 
                    _socket = tmp_socket;
                    // Wakes the receive thread blocked in Monitor.Wait, which then starts reading
                    // from the new socket.
                    Monitor.PulseAll(_sync);
                }
            }
        }

        public void CloseSocket()
        {
            if (!_always_open)
            {
                lock (_sync)
                {
                    try
                    {
                        if (_socket != null)
                            _socket.Close();
                    }
                    catch (Exception e)
                    {
                        Debug.log("Exception while closing socket: " + e.Message + Environment.NewLine +
                            e.StackTrace);
                    }
                    finally
                    {
                        _socket = null;
                        // Wakes a waiting receive thread so it can see _abort or the cleared
                        // socket.
                        Monitor.PulseAll(_sync);
                    }
                }
            }
        }

        private void StartThread()
        {
            // A previous thread is stopped and joined first, so it isn't left running alongside
            // the new one.
            if(_thread != null)
                JoinThread();

            lock (_sync)
            {
                _abort = false;
                _thread = new Thread(new ThreadStart(ReceiveFromSocket));
                _thread.Start();
            }
        }

        /// <summary>
        /// True while a receive thread is running, that is after Open; only then will a socket
        /// supplied by OpenSocket be read.
        /// </summary>
        public bool ReadyForOpenSocket
        {
            get
            {
                if (_thread != null && _thread.IsAlive)
                    return true;
                return false;
            }
        }

        private void JoinThread()
        {
            // Setting _abort before closing the socket matters: the close wakes the thread from
            // Receive or Monitor.Wait, and the flag keeps it from looping again.
            _abort = true;

            CloseSocket();

            // Waits up to 3 seconds, then aborts a thread that is still alive.
            try { if (_thread != null && _thread.IsAlive) _thread.Join(3000); }
            catch (Exception e)
            {
                Debug.log("Caught exception while joining thread: " + e.Message + Environment.NewLine + e.StackTrace);
            }

            try { if (_thread != null && _thread.IsAlive) _thread.Abort(); }
            catch (Exception e)
            {
                Debug.log("Caught exception while aborting thread: " + e.Message + Environment.NewLine + e.StackTrace);
            }

            _thread = null;
        }

        private void ReceiveFromSocket()
        {
            byte[] buffer = new byte[4096];
            int read = 0;

            while (!_abort)
            {
                Socket socket = null;

                try
                {
                    lock (_sync)
                    {
                        // Blocks until OpenSocket supplies a socket or JoinThread sets _abort. The
                        // local copy is then read outside the lock, so a blocking Receive doesn't
                        // hold _sync.
                        socket = _socket;
                        while (socket == null && !_abort)
                        {
                            Monitor.Wait(_sync);
                            socket = _socket;
                        }
                    }

                    if (socket != null && !_abort)
                    {
                        read = socket.Receive(buffer, 0, buffer.Length, SocketFlags.None);
                        // A read of 0 means the peer closed the connection. The socket is then
                        // dropped, and the loop waits for OpenSocket to supply another.
                        if (read == 0)
                            DropSocket(socket);
                        else
                        {
                            // The bytes are shown in the receive textbox and copied into the base
                            // class's history before being queued here, and then listeners are
                            // told. With no DataReceived handler the queue is emptied at once.
                            AddReceiveText(buffer, 0, read);
                            lock (this)
                            {
                                for (int n = 0; n < read; n++)
                                    _receive_buffer.Add(buffer[n]);
                            }

                            RaiseDataReceivedComplete(this, buffer, 0, read);
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                    // Probably semi-handling and intended disposal
                    _always_open = false;
                }
                catch (SocketException e)
                {
                    if(e.ErrorCode != 10004 &&  // WSAEINTR: Interrupted function call.
                        e.ErrorCode != 10038 && //  WSAENOTSOCK: Socket operation on nonsocket.
                        e.ErrorCode != 10058 && // WSAESHUTDOWN: Cannot send after socket shutdown.
                        e.ErrorCode != 10057)   // WSAENOTCONN: Socket is not connected.
                        Debug.log("Error while reading data from socket: " + e.Message + Environment.NewLine + e.StackTrace);
                    // A socket that only has no data yet is read again; any other error ends it.
                    if (e.SocketErrorCode != SocketError.WouldBlock)
                        DropSocket(socket);
                    else
                        _always_open = false;
                }
                catch (Exception e)
                {
                    Debug.log("Error while reading data from socket: " + e.Message + Environment.NewLine + e.StackTrace);
                    DropSocket(socket);
                }
             }
        }

        /// <summary>
        /// Ends the stream's hold on a socket whose connection has failed or closed, so that the
        /// receive loop waits for a new one instead of reading the dead one again. The stream is
        /// no longer always open: Open and OpenSocket connect anew.
        /// </summary>
        private void DropSocket(Socket socket)
        {
            lock (_sync)
            {
                // The field is cleared only if it still holds this socket, so a socket that
                // OpenSocket installed meanwhile is kept.
                if (_socket == socket)
                    _socket = null;
            }
            try { if (socket != null) socket.Close(); }
            catch { }
            _always_open = false;
        }

        public override int NumReceivable()
        {
            lock(this)
                return _receive_buffer.Count;
        }

        /// <summary>
        /// Takes the oldest size bytes: Peek copies them and Consume removes them. For example,
        /// with 5 bytes queued, Receive(data, 3) fills data[0..2] and leaves 2. Asking for more
        /// than is queued throws instead of waiting.
        /// </summary>
        public override void Receive(byte[] data, int size)
        {
            if (size > NumReceivable())
                throw new Exception("Receive called with size " + Convert.ToString(size) +
                    " with " + Convert.ToString(NumReceivable()) + " receivable");

            Peek(data, size);
            Consume(size);
        }

        public override string Receive(int size)
        {
            if (size > NumReceivable())
                throw new Exception("Receive called with size " + Convert.ToString(size) +
                    " with " + Convert.ToString(NumReceivable()) + " receivable");

            byte[] data = new byte[size];
            Peek(data, size);
            Consume(size);

            // Each byte is decoded as ASCII, and bytes above 127 become '?'.
            return Encoding.ASCII.GetString(data, 0, size);
        }

        public override void Peek(byte[] data, int size)
        {
            if (size > NumReceivable())
                throw new Exception("Peek called with size " + Convert.ToString(size) +
                    " with " + Convert.ToString(NumReceivable()) + " receivable");

            lock(this)
            {
                // Reads from the front without removing anything, so a caller can inspect a header
                // before deciding how much to consume.
                for (int n = 0; n < size; n++)
                    data[n] = (byte)_receive_buffer[n];
            }
        }

        public override void Consume(int size)
        {
            if (size > NumReceivable())
                throw new Exception("Consume called with size " + Convert.ToString(size) +
                    " with " + Convert.ToString(NumReceivable()) + " receivable");

            lock(this)
            {
                // Removes from the front and keeps the remaining bytes in order.
                _receive_buffer.RemoveRange(0, size);
            }
        }
    }
}
