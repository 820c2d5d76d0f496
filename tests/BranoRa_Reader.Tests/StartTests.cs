/*
 * Starts the real program in a separate application domain and checks it end to end. The probe
 * frees a port for the call-in listener, runs the entry point on an STA thread and waits for the
 * plot window. It then has a simulated logger call in, reads the status label and chart on the UI
 * thread, and closes the window. Results cross the domain boundary as strings, which the test
 * compares in a fixed order before unloading the domain.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using LoggerStandIn;
using Xunit;

namespace BranoRa.Tests
{
    /// <summary>
    /// The start as Program.Main joins it, with a logger that calls in. Main runs in its own
    /// application domain, because closing the main window shuts the program's singletons down for
    /// good; its listener for loggers that call in has a port of its own.
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// Deriving from MarshalByRefObject makes Run execute inside the domain that created the
        /// probe, so the program's singletons live and die there.
        /// </summary>
        public class StartProbe : MarshalByRefObject
        {
            public string[] Run()
            {
                // Binding port 0 lets the system pick a free port; the listener is stopped at once
                // so the program can bind that port itself.
                TcpListener free = new TcpListener(IPAddress.Parse(TestProgram.CallInAddress), 0);
                free.Start();
                int server_port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                // The setting must be written before the entry point runs, because the program
                // opens its call-in listener on this port.
                Properties.Settings.Default["DeviceIPv4ServerPort"] = server_port;
                TestProgram.UseShortDiagnostics();

                // Windows Forms needs a single-threaded apartment, so Main gets its own STA
                // thread; it is called with an empty argument array.
                Thread main = new Thread(() => typeof(PlotWindow).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
                main.SetApartmentState(ApartmentState.STA);
                main.Start();

                PlotWindow window = null;
                // Polls for up to 300 × 100 ms, about 30 s, until the window appears.
                for (int i = 0; i < 300 && window == null; i++)
                {
                    Thread.Sleep(100);
                    window = Application.OpenForms.OfType<PlotWindow>().FirstOrDefault();
                }
                Thread.Sleep(500);

                Logger logger = Logger.Create(new[] { "TH", "" }, 1, 60);
                logger.SerialNumber = "0000009875";
                LoggerServer server = new LoggerServer(logger);
                // CallIn fails with a SocketException until the program's listener is up, so it is
                // retried until it succeeds or WaitFor gives up.
                TestProgram.WaitFor(() => { try { server.CallIn(TestProgram.CallInAddress, server_port); return true; } catch (SocketException) { return false; } }, 10);
                // ToArray takes a snapshot of the links, because the program's own threads may
                // change the list while it is searched.
                bool linked = TestProgram.WaitFor(() => DeviceLinkDatabase.Instance.DeviceLinks.ToArray().Any(l => l.Unsolicited && l.DeviceData != null), 30);

                Debug.status("status from the start test");
                // Controls belong to the main thread, so they are read through Invoke.
                string status = (string)window.Invoke(new Func<string>(() =>
                    ((StatusStrip)window.Controls.Find("statusStrip", true)[0]).Items["statusLabel"].Text));
                bool has_chart = (bool)window.Invoke(new Func<bool>(() => window.Controls.OfType<ZedGraph.ZedGraphControl>().Any()));

                window.Invoke(new MethodInvoker(window.Close));
                // Join waits at most 30000 ms; false here means Main did not return after the
                // window closed.
                bool ended = main.Join(30000);
                // The program closes the connection of the logger that called in.
                bool disconnected = TestProgram.WaitFor(() => server.Connections == 0, 10);
                // The order of the values must match the indexes the test asserts on.
                return new string[] { status, has_chart.ToString(), ended.ToString(), BranoRaExit.ShuttingDown.ToString(), linked.ToString(), disconnected.ToString() };
            }
        }

        [Fact]
        public void MainOpensTheWindowShowsStatusAndEndsOnClose()
        {
            // Reusing the current setup information lets the new domain load this test assembly
            // and the program's.
            AppDomain domain = AppDomain.CreateDomain("start", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                StartProbe probe = (StartProbe)domain.CreateInstanceAndUnwrap(typeof(StartProbe).Assembly.FullName, typeof(StartProbe).FullName);
                string[] result = probe.Run();
                Assert.Equal("status from the start test", result[0]);
                Assert.Equal("True", result[1]);
                Assert.Equal("True", result[2]);
                Assert.Equal("True", result[3]);
                Assert.Equal("True", result[4]);
                Assert.Equal("True", result[5]);
            }
            finally
            {
                // Unloading in finally discards the shut-down singletons even when an assertion
                // fails.
                AppDomain.Unload(domain);
            }
        }
    }
}
