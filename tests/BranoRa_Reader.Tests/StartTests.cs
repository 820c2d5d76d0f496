using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BranoRa.Tests
{
    /// <summary>
    /// The start as Program.Main joins it. Main runs in its own application domain, because closing
    /// the main window shuts the program's singletons down for good.
    /// </summary>
    public class StartTests
    {
        public class StartProbe : MarshalByRefObject
        {
            public string[] Run()
            {
                Thread main = new Thread(() => typeof(PlotWindow).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
                main.SetApartmentState(ApartmentState.STA);
                main.Start();

                PlotWindow window = null;
                for (int i = 0; i < 300 && window == null; i++)
                {
                    Thread.Sleep(100);
                    window = Application.OpenForms.OfType<PlotWindow>().FirstOrDefault();
                }
                Thread.Sleep(500);

                Debug.status("status from the start test");
                string status = (string)window.Invoke(new Func<string>(() =>
                    ((StatusStrip)window.Controls.Find("statusStrip", true)[0]).Items["statusLabel"].Text));
                bool has_chart = (bool)window.Invoke(new Func<bool>(() => window.Controls.OfType<ZedGraph.ZedGraphControl>().Any()));

                window.Invoke(new MethodInvoker(window.Close));
                bool ended = main.Join(30000);
                return new string[] { status, has_chart.ToString(), ended.ToString(), BranoRaExit.ShuttingDown.ToString() };
            }
        }

        [Fact]
        public void MainOpensTheWindowShowsStatusAndEndsOnClose()
        {
            AppDomain domain = AppDomain.CreateDomain("start", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                StartProbe probe = (StartProbe)domain.CreateInstanceAndUnwrap(typeof(StartProbe).Assembly.FullName, typeof(StartProbe).FullName);
                string[] result = probe.Run();
                Assert.Equal("status from the start test", result[0]);
                Assert.Equal("True", result[1]);
                Assert.Equal("True", result[2]);
                Assert.Equal("True", result[3]);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }
    }
}
