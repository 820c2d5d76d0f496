using System;
using System.Linq;

namespace BranoRa
{
    /// <summary>
    /// Provides a way for the application to exit
    /// when threads are still downloading/executing
    /// data.  This prevents any thread issues by
    /// calling a cleanup function in all threaded
    /// classes that need it.
    /// </summary>
    public class BranoRaExit
    {
        /// <summary>
        /// Singleton instance
        /// </summary>
        private static volatile BranoRaExit instance;
        /// <summary>
        /// Process-wide shutdown registry; threaded classes register a cleanup callback here.
        /// </summary>
        private static object syncRoot = new Object();

        /// <summary>
        /// Shut down flag
        /// </summary>
        private bool shutting_down;

        /// <summary>
        /// Type of callback methods
        /// </summary>
        public delegate void ShutdownCallbackDelegate();

        /// <summary>
        /// Event triggered when shutdown occurs
        /// </summary>
        private event ShutdownCallbackDelegate ShutdownCallback;

        /// <summary>
        /// Synchronize adds / sets
        /// </summary>
        private object _sync;

        /// <summary>
        /// Constructor is private for singleton
        /// </summary>
        private BranoRaExit()
        {
            shutting_down = false;
            _sync = new object();
        }

        /// <summary>
        /// Returns singleton instance
        /// </summary>
        private static BranoRaExit Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new BranoRaExit();
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Adds a callback which will be called when
        /// shutdown is requested
        /// </summary>
        public static void AddCallback(ShutdownCallbackDelegate callback)
        {
            // If shutting down...
            if (ShuttingDown)
            {
                // Call immediately...
                try
                {
                    // A callback added after shutdown has started runs at once on the caller's
                    // thread, because the event has already fired.
                    callback();
                }
                catch (Exception e)
                {
                    try
                    {
                        Debug.log("Caught exception when doing immediate shutdown callback." + Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace);
                    }
                    catch { }
                }
            }

            // Else, default...
            else
            {
                // Add to list of callback functions
                lock (Instance._sync)
                {
                    // The event is changed only under _sync, so no change can happen while
                    // Shutdown is invoking it.
                    Instance.ShutdownCallback += callback;
                }
            }
        }

        /// <summary>
        /// Removes a callback if present
        /// </summary>
        public static void RemoveCallback(ShutdownCallbackDelegate callback)
        {
            // If shutting down...
            if (ShuttingDown)
            {
            }

            // Else, remove...
            else
            {
                // Remove from list of callback functions
                lock (Instance._sync)
                {
                    // Once shutting down, the callback list is left untouched.
                    Instance.ShutdownCallback -= callback;
                }
            }
        }

        /// <summary>
        /// Triggers all subscribed callback events
        /// </summary>
        public static void Shutdown()
        {
            // Flag shutting down
            Instance.shutting_down = true;

            // Call all the shutdown callbacks
            lock (Instance._sync)
            {
                // The flag is set before the callbacks run, so a callback added during shutdown is
                // run directly by AddCallback rather than missed.
                if (Instance.ShutdownCallback != null)
                {
                    // Call the callback with exception handling
                    try
                    {
                        // All callbacks run as one multicast call, so an exception in one stops
                        // the ones after it; it is logged and not rethrown.
                        Instance.ShutdownCallback();
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            Debug.log("Caught exception when doing shutdown." + Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace);
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if shutting down
        /// </summary>
        public static bool ShuttingDown { get { return Instance.shutting_down; } }

    }
}
