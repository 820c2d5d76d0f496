/*
 * Keeps device links in step with the configured scan ranges. Each poll pass first drops links
 * that have no port, or that are not marked Unsolicited and lie outside every range. It then
 * queues a pool scan for each range whose wait has passed and whose previous scan has finished. A
 * scan creates a link for each enumerated port that lacks one, and an accepted TCP connection
 * replaces any link for the same remote address. The status list is shared by the poll thread,
 * pool scans and the range-update handler, each locking the list or the entry.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Collections.Generic;

namespace BranoRa
{
    /// <summary>
    /// Singleton that runs two background threads. The poll thread starts a scan of each configured
    /// range on the thread pool, at most one scan per range at a time. The listener thread accepts
    /// devices that connect in over TCP/IPv4. Shutdown is registered with BranoRaExit.
    /// </summary>
    public class DevicePortScan
    {
        /// <summary>
        /// Per-range scan bookkeeping; every reader and writer locks the entry itself.
        /// </summary>
        class DevicePortRangeStatus
        {
            public DevicePortRange Range;
            public bool Done;
            public DateTime LastCheck;
            public bool Abort;

            public DevicePortRangeStatus(DevicePortRange range)
            {
                Range = range;
                // Done starts true and LastCheck at the earliest date, so a new range is scanned
                // on the first poll pass without waiting.
                Done = true;
                LastCheck = new DateTime(1, 1, 1);
                Abort = Convert.ToBoolean(0);
            }
        }
        private static volatile DevicePortScan instance;
        private static object syncRoot = new Object();

        /// <summary>
        /// Set once by Shutdown and checked by both thread loops and every pool scan.
        /// </summary>
        bool _abort = Convert.ToBoolean(0);
        Thread _poll_thread = null;
        /// <summary>
        /// Entry i belongs to the i-th range of the scan database; the list is replaced, not
        /// edited, when the ranges change.
        /// </summary>
        List<DevicePortRangeStatus> _status = new List<DevicePortRangeStatus>();
        Thread _ipv4_thread = null;
        Socket _ipv4_listen_socket = null;

        public static void Instantiate()
        {
            if (instance == null)
            {
                lock (syncRoot)
                {
                    if (instance == null)
                        instance = new DevicePortScan();
                }
            }
        }

        public static bool IsInitialized
        {
            get
            {
                return instance != null;
            }
        }
        public static DevicePortScan Instance
        {
            get
            {
                Instantiate();
                return instance;
            }
        }

        private DevicePortScan()
        {
            BranoRaExit.AddCallback(Shutdown);
            // Subscribed before the threads start, so a range change during startup still rebuilds
            // the status list.
            DevicePortRangesToScanDatabase.Instance.DevicePortRangesUpdated += Instance_DevicePortRangesUpdated;

            foreach (DevicePortRange range in DevicePortRangesToScanDatabase.Instance)
                _status.Add(new DevicePortRangeStatus(range));

            _poll_thread = new Thread(StartPollThread);
            _poll_thread.Start();
            _ipv4_thread = new Thread(StartIPv4Thread);
            _ipv4_thread.Start();
        }

        /// <summary>
        /// Flags every old entry to abort, then rebuilds the list from the current ranges with
        /// fresh entries, so each range can be scanned on the next pass. A scan that is still
        /// running keeps its old entry, stops at its next port check, and marks only that old entry
        /// done.
        /// </summary>
        void Instance_DevicePortRangesUpdated(DevicePortRangesToScanDatabase sender)
        {
            lock (_status)
            {
                foreach (var status in _status)
                {
                    lock(status)
                    {
                        status.Abort = Convert.ToBoolean(1);
                    }
                }
                _status = new List<DevicePortRangeStatus>();
                foreach (DevicePortRange range in DevicePortRangesToScanDatabase.Instance)
                    _status.Add(new DevicePortRangeStatus(range));
            }
        }

        /// <summary>
        /// Runs on the thread pool for one range. The while loop runs its body at most once and
        /// serves as a block that the abort checks can leave early. Each port without a link gets a
        /// new DeviceLink, and an exception for one port is written to the console before the scan
        /// moves on. Done is set in finally whatever happens, which lets the poll thread queue the
        /// range again.
        /// </summary>
        void ScanRangeThread(object param)
        {
            DevicePortRangeStatus status = (DevicePortRangeStatus)param;
            try
            {
            while (!_abort)
            {
                lock (status)
                {
                    if (status.Abort) break;
                }
                try
                {
                    foreach (DevicePort port in status.Range)
                    {
                        // This break leaves only the foreach; the break below then ends the outer
                        // loop.
                        lock (status) { if (status.Abort) break; }
                        try
                        {
                            DeviceLinkHandle handle = DeviceLinkDatabase.Instance.Get(port);
                            if (handle == null)
                            {
                                DeviceLink link = new DeviceLink(port, null); // This automatically adds it to database...
                            }
                        }
                        catch (ThreadAbortException e) { System.Console.Write(e.ToString()); return; }
                        catch (Exception e) { System.Console.Write(e.ToString()); }// assume this is nonexistance, as expected
                    }
                }
                catch (ThreadAbortException e) { System.Console.Write(e.ToString()); break; }
                catch (Exception e) { System.Console.Write(e.ToString()); }
                break; // break out of trying
            }
            }
            finally
            {
                lock (status)
                {
                    status.Done = Convert.ToBoolean(1);
                }
            }
        }

        /// <summary>
        /// Loops until _abort. Each pass prunes links, queues due scans and sleeps for the shortest
        /// remaining wait, capped at three seconds.
        /// </summary>
        private void StartPollThread()
        {
            while (!_abort)
            {
                try
                {
                    for (int i = 0; i < DeviceLinkDatabase.Instance.DeviceLinks.Count; i++)
                    {
                        DeviceLink link = DeviceLinkDatabase.Instance.DeviceLinks[i];
                        DevicePort port = link.DevicePort;

                        // Unsolicited links are kept even when no configured range contains their
                        // port.
                        if (port == null || (!link.Unsolicited && !DevicePortRangesToScanDatabase.Instance.ContainsAddress(port)))
                        {
                            DeviceLinkDatabase.Instance.Remove(link.DeviceData);
                        }
                    }

                    int index = 0;
                    // Default and upper bound, in seconds, for the sleep at the end of the pass.
                    double min_seconds = 3;
                    foreach (DevicePortRange range in DevicePortRangesToScanDatabase.Instance)
                    {
                        bool can_scan = Convert.ToBoolean(1);
                        DevicePortRangeStatus status = null;
                        // Pads the list with new entries when it holds fewer entries than there
                        // are ranges, then takes the entry at this range's position.
                        lock (_status)
                        {
                            while (_status.Count <= index) _status.Add(new DevicePortRangeStatus(range));
                            status = _status[index];
                        }

                        lock (status)
                        {
                            TimeSpan elapsed = DateTime.Now.Subtract(status.LastCheck);
                            // Still inside the wait: with SecondsToWait 10 and 8.2 s elapsed, 1.8
                            // s remain, which lowers min_seconds from 3 to 1.8. A negative elapsed
                            // time, after the clock moves back, counts as due.
                            if (elapsed.TotalSeconds >= 0 && elapsed.TotalSeconds < range.SecondsToWait)
                            {
                                double sleep = range.SecondsToWait - elapsed.TotalSeconds;
                                if (sleep < min_seconds) min_seconds = sleep;
                                can_scan = Convert.ToBoolean(0);
                            }
                            // A scan still running for this range blocks a new one even after its
                            // wait has passed.
                            if (!status.Done) can_scan = Convert.ToBoolean(0);

                            if (can_scan)
                            {
                                // Done and LastCheck change under the entry's lock before
                                // queueing, so the next pass sees the scan as running.
                                status.Done = Convert.ToBoolean(0);
                                status.LastCheck = DateTime.Now;
                                ThreadPool.QueueUserWorkItem(new WaitCallback(ScanRangeThread), status);
                            }
                        }
                        index++;
                    }

                    // Rounds to whole milliseconds, so 1.8 s sleeps 1800 ms.
                    if (min_seconds > 0)
                        Thread.Sleep((int)(min_seconds * 1000.0 + 0.5));
                }
                catch (ThreadAbortException)
                {
                    // On a thread abort, every current scan is flagged to stop before the loop
                    // exits.
                    try
                    {
                        lock (_status)
                        {
                            foreach(var status in _status)
                            {
                                status.Abort = Convert.ToBoolean(1);
                            }
                        }
                    }
                    catch { }
                    break;
                }
                catch (Exception e)
                {
                    System.Console.Write(e.ToString());
                }
            }
            // Shutdown skips the join when this is already null.
            _poll_thread = null;
        }
       
        private void IPv4Accepted(IAsyncResult ar)
        {
        }
        /// <summary>
        /// Binds to the first address the host name resolves to, on the configured port, with a
        /// backlog of eight, and accepts until _abort. Any exception is logged, including the one
        /// Accept throws when Shutdown closes the socket. The outer loop then starts over with a
        /// new socket unless _abort is set.
        /// </summary>
        private void StartIPv4Thread()
        {
            while (!_abort)
            {
                try
                {
                    _ipv4_listen_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    // Shutdown may have run between the loop test and the creation of this socket;
                    // closing it here keeps it from being bound afterwards.
                    if (_abort)
                    {
                        if (_ipv4_listen_socket != null)
                        {
                            try
                            {
                                _ipv4_listen_socket.Close(0);
                                _ipv4_listen_socket = null;
                            }
                            catch { }
                        }
                        break;
                    }

                    // Establish the local endpoint 
                    // for the socket. Dns.GetHostName 
                    // returns the name of the host 
                    // running the application.
                    IPHostEntry ip_host_info = Dns.Resolve(Dns.GetHostName());
                    IPAddress ip_address = ip_host_info.AddressList[0];
                    IPEndPoint local_end_point = new IPEndPoint(ip_address, Properties.Settings.Default.DeviceIPv4ServerPort);

                    _ipv4_listen_socket.Bind(local_end_point);
                    _ipv4_listen_socket.Listen(8);

                    // Start listening for connections.
                    while (!_abort)
                    {
                        // Program is suspended while waiting for an incoming connection.
                        Socket s = _ipv4_listen_socket.Accept();
                        Debug.log("Accepted new TCP/IPv4 connection");

                        try
                        {
                            IPEndPoint remote_end_point = s.RemoteEndPoint as IPEndPoint;
                            DeviceIPv4Port device_port = new DeviceIPv4Port(remote_end_point.Address.ToString());
                            Debug.log("Remote TCP/IPv4 address " + remote_end_point.Address.ToString());

                            // Check if device_port is already in the database - if so replace it.
                            DeviceLinkHandle handle = DeviceLinkDatabase.Instance.Get(device_port);
                            // An existing link for the same remote address is removed first, so
                            // the new connection replaces it.
                            if (handle != null) DeviceLinkDatabase.Instance.Remove(handle.DeviceData);

                            // The link gets a stream over the accepted socket rather than opening
                            // its own connection.
                            DeviceLink link = new DeviceLink(device_port, new BranoRaIPPortStream(device_port, s)); // This automatically adds it to database...
                        }
                        catch (ThreadAbortException e) { System.Console.Write(e.ToString()); return;}
                        catch (Exception e) { System.Console.Write(e.ToString()); }// assume this is nonexistance, as expected
                    }

                }
                catch (Exception e)
                {
                    Debug.log("Caught exception when listening: " + e.Message + System.Environment.NewLine + e.StackTrace);
                }
            }
            _ipv4_thread = null;
        }

        /// <summary>
        /// Sets _abort and closes the listening socket so a blocked Accept returns, then waits up
        /// to three seconds for each thread. The poll thread sleeps at most about three seconds per
        /// pass. Join returns false on a timeout without throwing, so Abort is tried only if Join
        /// itself throws, and the reference is cleared in both cases.
        /// </summary>
        private void Shutdown()
        {
            _abort = Convert.ToBoolean(1);

            try
            {
                if (_ipv4_listen_socket != null) _ipv4_listen_socket.Close(0);
                _ipv4_listen_socket = null;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message + System.Environment.NewLine + e.StackTrace);
            }

            try
            {
                if (_poll_thread != null)
                {
                    try
                    {
                        _poll_thread.Join(3000);
                    }
                    catch
                    {
                        try
                        {
                        _poll_thread.Abort();
                    }
                        catch
                        {
                        }
                    }
                _poll_thread = null;
            }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message + System.Environment.NewLine + e.StackTrace);
            }
            try
            {
                if (_ipv4_thread != null)
                {
                    try
                    {
                        _ipv4_thread.Join(3000);
                    }
                    catch
                    {
                        try
                        {
                        _ipv4_thread.Abort();
                    }
                        catch
                        {
                        }
                    }
                _ipv4_thread = null;
            }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message + System.Environment.NewLine + e.StackTrace);
            }
        }
    }
}
