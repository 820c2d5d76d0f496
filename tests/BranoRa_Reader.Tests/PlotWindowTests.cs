using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LoggerStandIn;
using Xunit;

namespace BranoRa.Tests
{
    /// <summary>
    /// The program, in an application domain of its own (closing its window shuts its singletons
    /// down), with a logger of its own at 127.0.0.6 named "Window Logger", and a port of its own
    /// for loggers that call in. The tests use its menus and dialogs on the window's thread.
    /// </summary>
    public class WindowProbe : MarshalByRefObject
    {
        public const string Device = "Window Logger";
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        private Thread main;
        private PlotWindow window;
        private LoggerServer server;
        private int id;
        private readonly List<string> statuses = new List<string>();

        public void Start()
        {
            TcpListener free = new TcpListener(IPAddress.Parse(TestProgram.CallInAddress), 0);
            free.Start();
            Properties.Settings.Default["DeviceIPv4ServerPort"] = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Logger logger = Logger.Create(new[] { "TH", "TH" }, 6, 60);
            logger.SerialNumber = "0000006001";
            server = new LoggerServer(logger);
            server.Listen(IPAddress.Parse("127.0.0.6"), 0);
            Properties.Settings.Default["DeviceIPv4ClientPort"] = server.Port;
            TestProgram.UseShortDiagnostics();

            // The program as Main joins it, but for the e-mail alert thread, whose polling these
            // tests do not need: under Mono each poll redraws several windows' text.
            main = new Thread(() =>
            {
                DeviceDatabase.Instantiate();
                DeviceLinkDatabase.Instantiate();
                DownloadDatabase.Instantiate();
                DevicePortRangesToScanDatabase.Instantiate();
                DevicePortScan.Instantiate();
                Application.Run(new PlotWindow(new string[0]));
            });
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            if (!TestProgram.WaitFor(() => (window = Application.OpenForms.OfType<PlotWindow>().FirstOrDefault()) != null && window.IsHandleCreated, 30))
                throw new Exception("The main window did not open");
            ToolStripItem status = ((StatusStrip)window.Controls.Find("statusStrip", true)[0]).Items["statusLabel"];
            window.Invoke(new MethodInvoker(() => status.TextChanged += delegate { lock (statuses) statuses.Add(status.Text); }));

            DevicePortRangesToScanDatabase.Instance.Add(new DeviceIPPortRange("127.0.0.6"));
            if (!TestProgram.WaitFor(() => DeviceLinkDatabase.Instance.Get(new DeviceIPv4Port("127.0.0.6")) != null, 30))
                throw new Exception("The scanner did not find the logger at 127.0.0.6");
            DeviceData data = DeviceLinkDatabase.Instance.Get(new DeviceIPv4Port("127.0.0.6")).DeviceData;
            data.Name = Device;
            id = data.ID;
        }

        /// <summary>Closes the window; false when the program did not end.</summary>
        public bool Stop()
        {
            DevicePortRangesToScanDatabase.Instance.Remove(new DeviceIPPortRange("127.0.0.6"));
            bool ended = OnWindow(new Action(window.Close)) && main.Join(30000);
            server.Dispose();
            return ended;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>Runs on the window's thread; false when the window does not answer in 20 s.</summary>
        private bool OnWindow(Action action)
        {
            return Task.Run(() => window.Invoke(action)).Wait(20000);
        }

        private T OnWindow<T>(Func<T> function)
        {
            T result = default(T);
            if (!OnWindow(() => { result = function(); }))
                throw new TimeoutException("The window does not answer");
            return result;
        }

        private ChartData Chart()
        {
            return (ChartData)typeof(PlotWindow).GetField("chart", Private).GetValue(window);
        }

        /// <summary>Devices > Window Logger > the item; false when the window does not answer.</summary>
        public bool Click(string item)
        {
            lock (statuses) statuses.Clear();
            return OnWindow(() =>
            {
                typeof(PlotWindow).GetMethod("devicesMenu_DropDownOpening", Private).Invoke(window, new object[] { null, EventArgs.Empty });
                ToolStripMenuItem devices = (ToolStripMenuItem)typeof(PlotWindow).GetField("devicesMenu", Private).GetValue(window);
                ToolStripMenuItem device = devices.DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(Device));
                device.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick();
            });
        }

        public bool DownloadInProgress()
        {
            return BranoRaDownloadActionList.Instance.DownloadInProgress(id, Chart());
        }

        /// <summary>Waits until the status line has shown the text since the last click.</summary>
        public bool StatusShown(string text, int seconds)
        {
            return TestProgram.WaitFor(() => { lock (statuses) return statuses.Contains(text); }, seconds);
        }

        /// <summary>The text of the window that Device Information opens, or null.</summary>
        public string InformationWindowText()
        {
            Form information = null;
            TestProgram.WaitFor(() => (information = OnWindow(() => Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Text == "Device Information - " + Device))) != null, 60);
            return information == null ? null : OnWindow(() => information.Controls.OfType<TextBox>().Single().Text);
        }

        /// <summary>
        /// Opens the file, then the other one: the curves after each, the file name and the
        /// warnings after the other.
        /// </summary>
        public string[] Open(string file, string other)
        {
            MethodInfo open = typeof(PlotWindow).GetMethod("Open", Private);
            return OnWindow(() =>
            {
                open.Invoke(window, new object[] { file });
                int curves = Chart().CurveCount;
                List<string> warnings = (List<string>)open.Invoke(window, new object[] { other });
                return new[] { curves.ToString(), Chart().CurveCount.ToString(), Chart().Filename, string.Join(" ", warnings) };
            });
        }

        /// <summary>Saves the window's chart as the file, as File > Save does.</summary>
        public bool Save(string file)
        {
            return OnWindow(() => (bool)typeof(PlotWindow).GetMethod("Save", Private).Invoke(window, new object[] { file }));
        }

        /// <summary>
        /// In the unit given, locks the temperature axis at a minimum of 15 °C, then opens the
        /// axis limits dialog: the minimum it shows, and the minimum in Celsius after the value is
        /// typed there.
        /// </summary>
        public double[] AxisMinimum(Temperature.Units units, string value)
        {
            DeviceChannelType temperature = DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE;
            OnWindow(() =>
            {
                Temperature.Instance.Setting = units;
                Chart().LockMin(temperature, 15);
            });
            // The dialog is modal: it runs on the window's thread until it is closed.
            ManualResetEvent closed = new ManualResetEvent(false);
            window.BeginInvoke(new MethodInvoker(() => { typeof(PlotWindow).GetMethod("AxisLimits", Private).Invoke(window, new object[] { temperature }); closed.Set(); }));
            Form dialog = null;
            if (!TestProgram.WaitFor(() => (dialog = OnWindow(() => Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Text == "[Temperature] Axis"))) != null, 20))
                throw new Exception("No axis limits dialog");
            double shown = OnWindow(() =>
            {
                TextBox minimum = dialog.Controls.OfType<TextBox>().First();
                double text = double.Parse(minimum.Text);
                minimum.Text = value;
                dialog.AcceptButton.PerformClick();
                return text;
            });
            closed.WaitOne(10000);
            double kept = OnWindow(() => Chart().GetMin(temperature));
            OnWindow(() => { Temperature.Instance.Setting = Temperature.Units.CELSIUS; });
            return new[] { shown, kept };
        }
    }

    public class WindowProgram : IDisposable
    {
        private readonly AppDomain domain;
        public readonly WindowProbe Probe;

        public WindowProgram()
        {
            domain = AppDomain.CreateDomain("window", null, AppDomain.CurrentDomain.SetupInformation);
            Probe = (WindowProbe)domain.CreateInstanceAndUnwrap(typeof(WindowProbe).Assembly.FullName, typeof(WindowProbe).FullName);
            Probe.Start();
        }

        public void Dispose()
        {
            // A program whose window hangs stays loaded: its threads could not be unloaded.
            if (Probe.Stop())
                AppDomain.Unload(domain);
        }
    }

    /// <summary>
    /// Downloads and device information from the Devices menu, chart files and axis limits of the
    /// main window (jobs 5, 6, 10, 11 and 19).
    /// </summary>
    public class PlotWindowTests : IClassFixture<WindowProgram>
    {
        private readonly WindowProbe probe;

        public PlotWindowTests(WindowProgram program)
        {
            probe = program.Probe;
        }

        void DownloadAll()
        {
            Assert.True(probe.Click("Download &All Data"));
            Assert.True(probe.StatusShown("Download from " + WindowProbe.Device + " complete.", 120));
        }

        [Fact]
        public void AbortStopsTheDownloadAndLeavesTheWindowAnswering()
        {
            Assert.True(probe.Click("Download &All Data"));
            Assert.True(TestProgram.WaitFor(probe.DownloadInProgress, 10));
            Assert.True(probe.Click("A&bort Downloads"));
            Assert.True(probe.StatusShown("Download from " + WindowProbe.Device + " aborted.", 30));
            Assert.False(probe.DownloadInProgress());
            DownloadAll();
        }

        [Fact]
        public void DeviceInformationShowsEachSensor()
        {
            Assert.True(probe.Click("Device &Information"));
            string text = probe.InformationWindowText();
            Assert.Contains("Serial Number: 0000006001", text);
            Assert.Contains("TH-2", text);
            Assert.Contains("SerialNumber: 0000012341", text);
            Assert.Contains("SerialNumber: 0000012342", text);
            Assert.Contains("StorePeriod: 60", text);
        }

        [Fact]
        public void FileThatCannotBeReadLeavesTheChartAndItsName()
        {
            DownloadAll();
            string file = Path.Combine(Path.GetTempPath(), "branora-window-" + Guid.NewGuid() + ".txv");
            string text = Path.ChangeExtension(file, ".txt");
            File.WriteAllText(text, "not a chart");
            try
            {
                Assert.True(probe.Save(file));
                string[] opened = probe.Open(file, text);
                Assert.NotEqual("0", opened[0]);
                Assert.Equal(opened[0], opened[1]);
                Assert.Equal(Path.GetFullPath(file), opened[2]);
                Assert.Contains("Not a valid TXV file", opened[3]);
            }
            finally
            {
                File.Delete(file);
                File.Delete(text);
            }
        }

        [Fact]
        public void AxisLimitsAreShownAndTakenInTheAxisUnit()
        {
            DownloadAll();
            double[] fahrenheit = probe.AxisMinimum(Temperature.Units.FAHRENHEIGHT, "68");
            Assert.Equal(59, fahrenheit[0], 6);
            Assert.Equal(20, fahrenheit[1], 6);
            double[] celsius = probe.AxisMinimum(Temperature.Units.CELSIUS, "10");
            Assert.Equal(15, celsius[0], 6);
            Assert.Equal(10, celsius[1], 6);
        }
    }
}
