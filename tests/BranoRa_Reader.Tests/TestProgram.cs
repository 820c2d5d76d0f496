using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using LoggerStandIn;

namespace BranoRa.Tests
{
    /// <summary>
    /// The program's singletons, made as Program.Main makes them, once for the whole test run; a
    /// logger stand-in on loopback; and a fresh application domain for reading back what the
    /// program saved.
    /// </summary>
    static class TestProgram
    {
        private static readonly object sync = new object();
        private static bool started;

        public static void Start()
        {
            lock (sync)
            {
                if (started) return;
                DeviceDatabase.Instantiate();
                DeviceLinkDatabase.Instantiate();
                DownloadDatabase.Instantiate();
                DevicePortRangesToScanDatabase.Instantiate();
                DevicePortScan.Instantiate();
                EmailAlertThread.Instantiate();
                started = true;
            }
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < seconds)
            {
                if (condition()) return true;
                Thread.Sleep(200);
            }
            return condition();
        }

        /// <summary>A stand-in logger listening on 127.0.0.1, which the program is pointed at.</summary>
        public static LoggerServer StartLogger(Logger logger)
        {
            LoggerServer server = new LoggerServer(logger);
            server.Listen(IPAddress.Loopback, 0);
            Properties.Settings.Default["DeviceIPv4ClientPort"] = server.Port;
            return server;
        }

        /// <summary>Runs probe in a new application domain, which reads the saved files anew.</summary>
        public static TResult InFreshDomain<TProbe, TResult>(Func<TProbe, TResult> run) where TProbe : MarshalByRefObject
        {
            AppDomain domain = AppDomain.CreateDomain("fresh", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                TProbe probe = (TProbe)domain.CreateInstanceAndUnwrap(typeof(TProbe).Assembly.FullName, typeof(TProbe).FullName);
                return run(probe);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }
    }
}
