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
                UseShortDiagnostics();
                DeviceDatabase.Instantiate();
                DeviceLinkDatabase.Instantiate();
                DownloadDatabase.Instantiate();
                DevicePortRangesToScanDatabase.Instantiate();
                DevicePortScan.Instantiate();
                EmailAlertThread.Instantiate();
                started = true;
            }
        }

        /// <summary>
        /// Under Mono the diagnostics window sets its whole text again for each line, on its own
        /// thread, while every caller of Debug.log waits for it; a short history keeps the program
        /// from crawling for the whole run.
        /// </summary>
        public static void UseShortDiagnostics()
        {
            Properties.Settings.Default["DiagnosticsLineHistory"] = 20;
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

        /// <summary>
        /// The address that the program's listener for loggers that call in binds: this machine's
        /// own, as the host name resolves.
        /// </summary>
#pragma warning disable 618
        public static string CallInAddress { get { return Dns.Resolve(Dns.GetHostName()).AddressList[0].ToString(); } }
#pragma warning restore 618

        private static int logger_port;
        private static LoggerServer linked_server;
        private static int linked_id;
        private static Logger linked_logger;

        /// <summary>
        /// A stand-in logger listening on the given loopback address. All of them share one port,
        /// which the program's DeviceIPv4ClientPort setting points at.
        /// </summary>
        public static LoggerServer StartLogger(Logger logger, string address)
        {
            LoggerServer server = new LoggerServer(logger);
            server.Listen(IPAddress.Parse(address), logger_port);
            if (logger_port == 0)
            {
                logger_port = server.Port;
                Properties.Settings.Default["DeviceIPv4ClientPort"] = logger_port;
            }
            return server;
        }

        /// <summary>
        /// A two-port logger at 127.0.0.5, found by the program's scanner and named "Test Logger";
        /// the same one for the whole run. Returns its device id.
        /// </summary>
        public static int LinkedLogger(out Logger logger)
        {
            Start();
            lock (sync)
            {
                if (linked_server == null)
                {
                    Logger created = Logger.Create(new[] { "TH", "TH" }, 30, 60);
                    linked_server = StartLogger(created, "127.0.0.5");
                    linked_logger = created;
                    DevicePortRangesToScanDatabase.Instance.Add(new DeviceIPPortRange("127.0.0.5"));
                    if (!WaitFor(() => DeviceLinkDatabase.Instance.Get(new DeviceIPv4Port("127.0.0.5")) != null, 30))
                        throw new Exception("The scanner did not find the logger at 127.0.0.5");
                    DeviceData data = DeviceLinkDatabase.Instance.Get(new DeviceIPv4Port("127.0.0.5")).DeviceData;
                    data.Name = "Test Logger";
                    linked_id = data.ID;
                }
                logger = linked_logger;
                return linked_id;
            }
        }

        /// <summary>
        /// Runs probe in a new application domain, which reads the saved files anew. It tries again
        /// when a file it reads is being rewritten by the running program at that moment (the
        /// config files are not written atomically).
        /// </summary>
        public static TResult InFreshDomain<TProbe, TResult>(Func<TProbe, TResult> run) where TProbe : MarshalByRefObject
        {
            for (int attempt = 1; ; attempt++)
            {
                AppDomain domain = AppDomain.CreateDomain("fresh", null, AppDomain.CurrentDomain.SetupInformation);
                try
                {
                    TProbe probe = (TProbe)domain.CreateInstanceAndUnwrap(typeof(TProbe).Assembly.FullName, typeof(TProbe).FullName);
                    return run(probe);
                }
                catch (System.Configuration.ConfigurationErrorsException) when (attempt < 5)
                {
                    Thread.Sleep(500);
                }
                finally
                {
                    AppDomain.Unload(domain);
                }
            }
        }
    }
}
