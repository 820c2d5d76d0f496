/*
 * Shows one device's name, a chart and its event log in a non-modal window, and keeps the log text
 * in step with the log as entries are written, from whatever thread writes them. The chart and the
 * log are passed in and shared with the rest of the program. The window hosts the chart's controls
 * and subscribes to the log while it is open, then lets go of both when it closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BranoRa
{
    /// <summary>
    /// Details of one device for the device status window: its name, the chart its downloads go
    /// into and its event log, which follows new entries as they are written.
    /// </summary>
    public class DeviceDetailStatusWindow : Form
    {
        private ChartData chart;
        private BranoRaEventLog event_log;

        private Label deviceNameLabel;
        private TextBox eventLogTextBox;
        private Panel chartPanel;

        /// <summary>
        /// Shows the window without waiting, so the caller gets it back while it stays open. Either
        /// chart or event_log may be null, which leaves that part of the window empty.
        /// </summary>
        public static DeviceDetailStatusWindow Create(int device_data_id, ChartData chart, BranoRaEventLog event_log)
        {
            DeviceDetailStatusWindow window = new DeviceDetailStatusWindow(device_data_id, chart, event_log);
            window.Show();
            return window;
        }

        private DeviceDetailStatusWindow(int device_data_id, ChartData chart, BranoRaEventLog event_log)
        {
            InitializeComponent();

            DeviceData data = DeviceDatabase.Instance.Get(device_data_id);
            deviceNameLabel.Text = (data != null) ? data.Name : "Unknown device";
            Text = "Device Details - " + deviceNameLabel.Text;

            this.chart = chart;
            if (chart != null)
            {
                chart.AddToControlCollection(chartPanel.Controls);
                chart.SetSize(0, 0, chartPanel.ClientSize.Width, chartPanel.ClientSize.Height);
                // The chart is sized once now and again on every resize of the panel, so it always
                // fills the panel's client area.
                chartPanel.Resize += delegate { chart.SetSize(0, 0, chartPanel.ClientSize.Width, chartPanel.ClientSize.Height); };
            }

            this.event_log = event_log;
            if (event_log != null)
            {
                // Subscribing before the first ShowEventLog means an entry written in between
                // still reaches the screen.
                event_log.EntryWritten += new BranoRaEventLog.EntryWrittenDelegate(event_log_EntryWritten);
                ShowEventLog();
            }
        }

        private void event_log_EntryWritten(object sender)
        {
            if (IsDisposed)
                return;
            // EntryWritten may be raised off the UI thread. BeginInvoke queues the refresh without
            // making the writer wait.
            if (InvokeRequired)
                BeginInvoke(new MethodInvoker(ShowEventLog));
            else
                ShowEventLog();
        }

        private void ShowEventLog()
        {
            if (IsDisposed)
                return;
            // Holding the log's lock while copying stops writers from changing Entries during
            // ToArray. The whole text is replaced on each refresh.
            lock (event_log.SynchronizingObject)
                eventLogTextBox.Lines = event_log.Entries.ToArray();
        }

        private void DeviceDetailStatusWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (event_log != null)
                event_log.EntryWritten -= new BranoRaEventLog.EntryWrittenDelegate(event_log_EntryWritten);
            // The chart belongs to its download schedule and lives on after this window.
            if (chart != null)
                chart.RemoveFromControlCollection(chartPanel.Controls);
        }

        private void InitializeComponent()
        {
            this.deviceNameLabel = new System.Windows.Forms.Label();
            this.chartPanel = new System.Windows.Forms.Panel();
            this.eventLogTextBox = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            //
            // deviceNameLabel
            //
            this.deviceNameLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this.deviceNameLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.deviceNameLabel.Height = 28;
            this.deviceNameLabel.Name = "deviceNameLabel";
            //
            // eventLogTextBox
            //
            this.eventLogTextBox.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.eventLogTextBox.Height = 160;
            this.eventLogTextBox.Multiline = true;
            this.eventLogTextBox.Name = "eventLogTextBox";
            this.eventLogTextBox.ReadOnly = true;
            this.eventLogTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            //
            // chartPanel
            //
            this.chartPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chartPanel.Name = "chartPanel";
            //
            // DeviceDetailStatusWindow
            //
            this.ClientSize = new System.Drawing.Size(800, 600);
            this.Controls.Add(this.chartPanel);
            this.Controls.Add(this.eventLogTextBox);
            this.Controls.Add(this.deviceNameLabel);
            this.Name = "DeviceDetailStatusWindow";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.DeviceDetailStatusWindow_FormClosed);
            this.ResumeLayout(false);
        }
    }
}
