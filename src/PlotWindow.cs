/*
 * Hosts the chart and drives the rest of the program from its menus: chart files, printing,
 * sign-in, temperature units, device actions, download schedules and alert settings. Downloads,
 * device status changes, queued messages and status text reach the window through callbacks that
 * may arrive on other threads. Each handler re-posts itself to the UI thread with BeginInvoke, or
 * uses Invoke where an answer is needed. A half-second timer keeps the title in step with the
 * chart's file and unsaved state. Closing the window, after an offer to save, shuts the whole
 * program down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using ZedGraph;
using Label = System.Windows.Forms.Label;
using Timer = System.Windows.Forms.Timer;

namespace BranoRa
{
    /// <summary>
    /// The main window: a menu bar, the chart and a status line. Closing it shuts the program down.
    /// </summary>
    public class PlotWindow : Form
    {
        /// <summary>
        /// The one chart shown here. Downloads started from the Devices menu add their curves to
        /// it, and the File menu opens and saves it.
        /// </summary>
        private ChartData chart;

        private MenuStrip menuStrip;
        private ToolStripMenuItem fileMenu;
        private ToolStripMenuItem exitMenuItem;
        private ToolStripMenuItem viewMenu;
        private ToolStripMenuItem celsiusMenuItem;
        private ToolStripMenuItem fahrenheitMenuItem;
        private ToolStripMenuItem legendMenuItem;
        private Timer titleTimer;
        private ToolStripMenuItem devicesMenu;
        private ToolStripMenuItem toolsMenu;
        private ToolStripMenuItem diagnosticsMenuItem;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel statusLabel;
        private ToolStripStatusLabel deviceStatusLabel;

        public PlotWindow(string[] args)
        {
            InitializeComponent();

            // The chart fills the space between the menu bar and the status line;
            // PlotWindow_Resize keeps that rectangle up to date.
            chart = new ChartData("BranoRa", 0, menuStrip.Height, ClientSize.Width,
                ClientSize.Height - menuStrip.Height - statusStrip.Height, true, LegendPos.Bottom, SystemColors.Control);
            chart.AddToControlCollection(Controls);
            chart.GraphContextMenu += new ChartData.GraphContextMenuHandler(chart_GraphContextMenu);

            Debug.SetHandles(this);
            // Registered so that an SMTP certificate the alert sender cannot verify is put to the
            // user through TrustCertificate.
            EmailAlertSingleton.Instance.StoreX509CertificateException += new EmailAlert.StoreX509CertificateExceptionDelegate(TrustCertificate);

            // Automatic downloads, and the overall device status beside the status line.
            ScheduledDownload.StartAll();
            // DeviceStatusUpdated recolours the device label beside the status line each time
            // StatusUpdate is raised.
            DeviceStatusWindow.Instance.StatusUpdate += new DeviceStatusWindow.StatusUpdateDelegate(DeviceStatusUpdated);

            // The title shows the file and whether the chart has unsaved changes.
            titleTimer = new Timer { Interval = 500 };
            titleTimer.Tick += delegate { UpdateTitle(); };
            titleTimer.Start();
        }

        private delegate void debugDelegate(string text);

        /// <summary>
        /// Shows text in the status line; may be called from any thread.
        /// </summary>
        public void debug(string text)
        {
            if (IsDisposed)
                return;
            if (InvokeRequired)
            {
                // The text is re-posted to the UI thread rather than waited on, so a worker thread
                // never blocks on the window. A call after the window is disposed is dropped.
                BeginInvoke(new debugDelegate(debug), text);
                return;
            }
            statusLabel.Text = text;
        }

        private delegate void ShowMessageDelegate(Message message);

        /// <summary>
        /// Receives messages from MessageQueue on any thread and shows each one on the UI thread.
        /// </summary>
        private void ShowMessage(Message message)
        {
            if (InvokeRequired)
                BeginInvoke(new ShowMessageDelegate(ShowMessage), message);
            else
                message.Show();
        }

        private void PlotWindow_Shown(object sender, EventArgs e)
        {
            // Messages queued before the window existed, such as corrupt config files, show now.
            MessageQueue.SetReceiver(new MessageQueue.MessageReceivedDelegate(ShowMessage));
        }

        private void PlotWindow_Resize(object sender, EventArgs e)
        {
            // Math.Max keeps the chart height at zero rather than negative when the client area
            // shrinks below the two bars, for example when the window is minimised.
            if (chart != null)
                chart.SetSize(0, menuStrip.Height, ClientSize.Width,
                    Math.Max(0, ClientSize.Height - menuStrip.Height - statusStrip.Height));
        }

        /// <summary>
        /// Asks whether to trust an SMTP server's certificate that could not be verified; on a
        /// yes it is kept in the user's certificate store.
        /// </summary>
        private bool TrustCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain)
        {
            Func<bool> ask = () => MessageBox.Show(this, "The SMTP server's certificate could not be verified:" + Environment.NewLine + certificate.Subject
                + Environment.NewLine + "Issued by " + certificate.Issuer + Environment.NewLine + Environment.NewLine + "Trust it from now on?",
                "E-mail Alerts", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
            // Invoke, not BeginInvoke, is used because the caller needs the yes or no before it
            // can go on. The calling thread waits until the user answers.
            return InvokeRequired ? (bool)Invoke(ask) : ask();
        }

        private delegate void DeviceStatusUpdatedDelegate(DeviceStatusWindow window, DeviceStatusWindow.StatusAllEnum status);

        /// <summary>
        /// OK keeps the normal label colour, LOW_BATTERY turns it yellow and any other status turns
        /// it red. The status name is shown after "Devices: ".
        /// </summary>
        private void DeviceStatusUpdated(DeviceStatusWindow window, DeviceStatusWindow.StatusAllEnum status)
        {
            if (IsDisposed)
                return;
            if (InvokeRequired)
            {
                BeginInvoke(new DeviceStatusUpdatedDelegate(DeviceStatusUpdated), window, status);
                return;
            }
            deviceStatusLabel.Text = "Devices: " + status;
            deviceStatusLabel.BackColor = status == DeviceStatusWindow.StatusAllEnum.OK ? SystemColors.Control
                : status == DeviceStatusWindow.StatusAllEnum.LOW_BATTERY ? Color.Yellow : Color.Red;
        }

        /// <summary>
        /// Lists a device's download schedules, adds one (file name base, how often a new file
        /// starts, the sensors) and removes the chosen one.
        /// </summary>
        private void EditSchedules(int id)
        {
            using (Form dialog = new Form())
            {
                ListBox list = new ListBox { Location = new Point(12, 12), Size = new Size(265, 80) };
                // Lists only this device's schedules, as "ID: base frequency". Remove reads the ID
                // back from the text before the first colon.
                Action fill = () =>
                {
                    list.Items.Clear();
                    foreach (DownloadSchedule s in DownloadDatabase.Instance.Schedules)
                        if (s.DeviceDataID == id)
                            list.Items.Add(s.ID + ": " + s.FilenameBase + " " + s.NewFileFrequency);
                };
                fill();
                // The default file name base is the device's name in the user's documents folder.
                TextBox filename = new TextBox { Location = new Point(90, 100), Width = 150, Text = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), DeviceDatabase.Instance.DeviceName(id)) };
                Button browse = new Button { Text = "...", Location = new Point(245, 99), Width = 32 };
                // Browse keeps the chosen folder and name but drops any extension, since the field
                // holds FilenameBase.
                browse.Click += delegate
                {
                    using (SaveFileDialog save = new SaveFileDialog { FileName = filename.Text })
                        if (save.ShowDialog(dialog) == DialogResult.OK)
                            filename.Text = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(save.FileName), System.IO.Path.GetFileNameWithoutExtension(save.FileName));
                };
                ComboBox frequency = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(90, 130), Width = 187 };
                frequency.Items.AddRange(Enum.GetNames(typeof(DownloadSchedule.NewFileFrequencyEnum)));
                frequency.SelectedIndex = 0;
                TextBox sensors = new TextBox { Location = new Point(90, 160), Width = 187, Text = "1, 2" };
                Button add = new Button { Text = "Add", Location = new Point(12, 190) };
                Button remove = new Button { Text = "Remove", Location = new Point(95, 190) };
                add.Click += delegate
                {
                    DownloadSchedule schedule = new DownloadSchedule();
                    schedule.DeviceDataID = id;
                    schedule.FilenameBase = filename.Text.Trim();
                    schedule.NewFileFrequency = (DownloadSchedule.NewFileFrequencyEnum)frequency.SelectedIndex;
                    // Sensors are typed 1-based and stored 0-based, so "1, 2" gives ports 0 and 1.
                    // Zero, negative or non-numeric entries are skipped, and a list with no valid
                    // entry still adds a schedule with no ports.
                    foreach (string number in sensors.Text.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int sensor;
                        if (int.TryParse(number, out sensor) && sensor > 0)
                            schedule.Ports.Add(new PortConfigurationElement(sensor - 1));
                    }
                    DownloadDatabase.Instance.Add(schedule);
                    fill();
                };
                remove.Click += delegate
                {
                    // Remove with nothing selected only refreshes the list.
                    if (list.SelectedItem != null)
                        DownloadDatabase.Instance.Remove(int.Parse(list.SelectedItem.ToString().Split(':')[0]));
                    fill();
                };
                dialog.Controls.AddRange(new Control[] { list,
                    new Label { Text = "File name:", Location = new Point(12, 103), Width = 75 }, filename, browse,
                    new Label { Text = "New file:", Location = new Point(12, 133), Width = 75 }, frequency,
                    new Label { Text = "Sensors:", Location = new Point(12, 163), Width = 75 }, sensors, add, remove });
                // AskDialog puts OK and Cancel at 225 and shows the dialog modally. Add and Remove
                // have already changed the database, so the dialog's result is not used.
                AskDialog(dialog, "Download Schedules - " + DeviceDatabase.Instance.DeviceName(id), 225);
            }
        }

        /// <summary>
        /// Called by the title timer every 500 ms, and at once after Open and Save.
        /// </summary>
        private void UpdateTitle()
        {
            // Example: a modified chart read from run.txv shows "BranoRa Reader - run.txv *".
            // Assigning only on a change keeps the timer from resetting an unchanged title on
            // every tick.
            string text = "BranoRa Reader - " + (chart.Filename == null ? "Untitled" : System.IO.Path.GetFileName(chart.Filename)) + (chart.Modified ? " *" : "");
            if (Text != text)
                Text = text;
        }

        /// <summary>
        /// Unsaved changes are saved, dropped or kept open as the user chooses.
        /// </summary>
        private bool AskToSave()
        {
            // An empty chart never prompts, even when it is marked modified. The method returns
            // true when the caller may go on, which is after a successful save or a No. Cancel, or
            // a save that fails or is cancelled, returns false.
            if (!chart.Modified || chart.CurveCount == 0)
                return true;
            DialogResult answer = MessageBox.Show(this, "Save the changes to the chart?", "BranoRa Reader", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Yes)
                return Save(chart.Filename);
            return answer == DialogResult.No;
        }

        private void PlotWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a user close asks. Other reasons, such as Windows shutting down, close without
            // the question.
            if (e.CloseReason == CloseReason.UserClosing && !AskToSave())
                e.Cancel = true;
        }

        private void openMenuItem_Click(object sender, EventArgs e)
        {
            if (!AskToSave())
                return;
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "BranoRa chart (*.txv)|*.txv" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                // Open turns a read failure into a warning rather than throwing, so failures also
                // arrive here in the list.
                List<string> warnings = Open(dialog.FileName);
                if (warnings.Count > 0)
                    MessageBox.Show(this, string.Join(Environment.NewLine, warnings), "Opening " + System.IO.Path.GetFileName(dialog.FileName), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Reads a chart file into the chart, which clears itself once the file is found readable.
        /// A file that fails after that leaves no file name that Save would write over. Returns
        /// the warnings.
        /// </summary>
        private List<string> Open(string filename)
        {
            string user, key;
            UserInfo.Instance.GetUserInfo(out user, out key);
            // The curve list is snapshotted so a failure can tell whether the chart was already
            // cleared. If the curves changed, the file name is dropped and a later Save asks for a
            // new one.
            List<Curve> before = chart.Curves.ToList();
            List<string> warnings;
            try
            {
                warnings = txv.read(chart, filename, user, key);
            }
            catch (Exception ex)
            {
                warnings = new List<string> { "The file could not be read: " + ex.Message };
                if (!chart.Curves.SequenceEqual(before))
                    chart.Filename = null;
            }
            // The chart counts as unchanged afterwards, whether the read worked or not.
            chart.Modified = false;
            UpdateTitle();
            return warnings;
        }

        /// <summary>
        /// Saves the chart, signed by the signed-in user if someone is; asks for a file name when
        /// filename is null. Returns false when nothing was saved.
        /// </summary>
        private bool Save(string filename)
        {
            // A null filename, from Save As or an untitled chart, opens a save dialog. Cancelling
            // it returns false, which AskToSave treats like Cancel.
            if (filename == null)
                using (SaveFileDialog dialog = new SaveFileDialog { Filter = "BranoRa chart (*.txv)|*.txv", DefaultExt = "txv" })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                        return false;
                    filename = dialog.FileName;
                }
            string user, key;
            UserInfo.Instance.GetUserInfo(out user, out key);
            try
            {
                // An empty user name, as after Sign Out, writes the file unsigned.
                if (user.Length > 0)
                    txv.write(chart, filename, user, key);
                else
                    txv.write(chart, filename);
                // Modified is cleared only after write returns, so a failed save leaves the chart
                // marked unsaved.
                chart.Modified = false;
                UpdateTitle();
                debug("Saved " + filename);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Save failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private void signInMenuItem_Click(object sender, EventArgs e)
        {
            using (Form dialog = new Form())
            {
                TextBox user = new TextBox { Location = new Point(90, 12), Width = 185 };
                TextBox key = new TextBox { Location = new Point(90, 42), Width = 185, UseSystemPasswordChar = true };
                dialog.Controls.AddRange(new Control[] {
                    new Label { Text = "User name:", Location = new Point(12, 15), Width = 75 }, user,
                    new Label { Text = "Key:", Location = new Point(12, 45), Width = 75 }, key });
                // An empty user name leaves the current sign-in as it was. The key is stored
                // untrimmed.
                if (AskDialog(dialog, "Sign In", 80) == DialogResult.OK && user.Text.Trim().Length > 0)
                {
                    UserInfo.Instance.SetUserInfo(user.Text.Trim(), key.Text);
                    debug("Signed in as " + user.Text.Trim());
                }
            }
        }

        private void SetUnits(Temperature.Units units)
        {
            // Sets the shared Temperature setting and keeps exactly one of the two unit items
            // checked.
            Temperature.Instance.Setting = units;
            celsiusMenuItem.Checked = units == Temperature.Units.CELSIUS;
            fahrenheitMenuItem.Checked = units == Temperature.Units.FAHRENHEIGHT;
        }

        /// <summary>
        /// The chart's context menu: the limits of each kind of axis on the chart, and removing a
        /// curve.
        /// </summary>
        private void chart_GraphContextMenu(ChartData sender, ContextMenuStrip menuStrip)
        {
            // Adds to the items the chart's menu already has, after a separator.
            menuStrip.Items.Add(new ToolStripSeparator());
            // One limits item is made per distinct channel type among the curves, so two
            // temperature curves share one entry.
            foreach (DeviceChannelType type in chart.Curves.Select(c => c.SensorInfo.Channels[c.Channel].ChannelType).Distinct())
            {
                // Copied into a local so each menu delegate keeps its own axis rather than the
                // loop variable.
                DeviceChannelType axis = type;
                menuStrip.Items.Add(DeviceChannelTypeConvert.Name(axis) + " Axis Limits...", null, delegate { AxisLimits(axis); });
            }
            ToolStripMenuItem remove = new ToolStripMenuItem("Remove Curve");
            foreach (Curve curve in chart.Curves)
            {
                // The same local copy, so each Remove item removes its own curve.
                Curve c = curve;
                remove.DropDownItems.Add(c.Name, null, delegate { chart.RemoveCurve(c); });
            }
            remove.Enabled = chart.CurveCount > 0;
            menuStrip.Items.Add(remove);
        }

        /// <summary>
        /// Fixes an axis's minimum and maximum, or leaves either automatic.
        /// </summary>
        private void AxisLimits(DeviceChannelType type)
        {
            // The chart keeps temperatures in Celsius; the dialog shows the axis's unit.
            bool fahrenheit = type == DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE && Temperature.Instance.Setting == Temperature.Units.FAHRENHEIGHT;
            using (Form dialog = new Form())
            {
                // Values are shown in Fahrenheit only for a temperature axis while that unit is
                // chosen, so a limit of 0 °C shows as 32.
                TextBox min = new TextBox { Text = (fahrenheit ? Temperature.CelsiusToFahrenheit(chart.GetMin(type)) : chart.GetMin(type)).ToString(), Location = new Point(90, 12), Width = 90 };
                TextBox max = new TextBox { Text = (fahrenheit ? Temperature.CelsiusToFahrenheit(chart.GetMax(type)) : chart.GetMax(type)).ToString(), Location = new Point(90, 42), Width = 90 };
                CheckBox min_auto = new CheckBox { Text = "Automatic", Checked = !chart.IsMinLocked(type), Location = new Point(190, 12) };
                CheckBox max_auto = new CheckBox { Text = "Automatic", Checked = !chart.IsMaxLocked(type), Location = new Point(190, 42) };
                dialog.Controls.AddRange(new Control[] {
                    new Label { Text = "Minimum:", Location = new Point(12, 15), Width = 75 }, min, min_auto,
                    new Label { Text = "Maximum:", Location = new Point(12, 45), Width = 75 }, max, max_auto });
                if (AskDialog(dialog, DeviceChannelTypeConvert.Name(type) + " Axis", 80) != DialogResult.OK)
                    return;
                double value;
                // Automatic unlocks the limit and turns auto scaling back on. Otherwise a number
                // locks the limit, converted back to Celsius when shown in Fahrenheit, so 212
                // locks 100. Text that does not parse leaves that limit as it was.
                if (min_auto.Checked) { chart.UnlockMin(type); chart.SetMinAuto(type, true); }
                else if (double.TryParse(min.Text, out value)) chart.LockMin(type, fahrenheit ? Temperature.FahrenheitToCelsius(value) : value);
                if (max_auto.Checked) { chart.UnlockMax(type); chart.SetMaxAuto(type, true); }
                else if (double.TryParse(max.Text, out value)) chart.LockMax(type, fahrenheit ? Temperature.FahrenheitToCelsius(value) : value);
            }
        }

        private void PlotWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Closing the main window ends the whole program through BranoRaExit.Shutdown.
            BranoRaExit.Shutdown();
        }

        private void exitMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void diagnosticsMenuItem_Click(object sender, EventArgs e)
        {
            BranoRaDiagnosticsWindow.Show();
        }

        /// <summary>
        /// Lists the ranges dialog, then each known device, marked when it is connected, with what
        /// can be done with it.
        /// </summary>
        private void devicesMenu_DropDownOpening(object sender, EventArgs e)
        {
            // The first two items, Ranges to Scan and its separator, are fixed. Everything after
            // them is rebuilt from the device database each time the menu opens, so names and
            // connection state are current.
            while (devicesMenu.DropDownItems.Count > 2)
                devicesMenu.DropDownItems.RemoveAt(2);
            foreach (DeviceData data in DeviceDatabase.Instance.Devices)
            {
                // id is copied so each device's menu delegates act on their own device.
                int id = data.ID;
                // A device counts as connected while DeviceLinkDatabase holds a link for its ID.
                bool connected = DeviceLinkDatabase.Instance.Get(id) != null;
                string name = data.Name ?? ("Unnamed " + data.SerialNumber);
                ToolStripMenuItem item = new ToolStripMenuItem(name + (connected ? " (connected)" : ""));
                item.DropDownItems.Add(data.Name == null ? "&Name..." : "Re&name...", null, delegate { NameDevice(id); });
                item.DropDownItems.Add("Re&move", null, delegate { RemoveDevice(id); });
                item.DropDownItems.Add("&Communications Window", null, delegate { DeviceDatabase.Instance.Get(id).DebugFormVisible = true; });
                item.DropDownItems.Add(new ToolStripSeparator());
                item.DropDownItems.Add("Download &All Data", null, delegate { DownloadAll(id); });
                item.DropDownItems.Add("Download &Time Range...", null, delegate { DownloadRange(id); });
                item.DropDownItems.Add("A&bort Downloads", null, delegate { BranoRaDownloadActionList.Instance.AbortDownloads(id, chart, true); });
                item.DropDownItems.Add("Download Sc&hedules...", null, delegate { EditSchedules(id); });
                item.DropDownItems.Add(new ToolStripSeparator());
                item.DropDownItems.Add("Device &Information", null, delegate { ShowDeviceInformation(id); });
                item.DropDownItems.Add("Alarm &Settings", null, delegate { new AlarmSettings(id).Show(this); });
                item.DropDownItems.Add("Reboot to &Bootloader...", null, delegate { RebootToBootloader(id); });
                // Items starting with Download, Device, Alarm or Reboot need a connection and are
                // disabled without one; this includes Download Schedules. Name, Remove,
                // Communications Window and Abort Downloads stay usable for a disconnected device.
                foreach (ToolStripItem action in item.DropDownItems)
                    if (action.Text.StartsWith("Download") || action.Text.StartsWith("Device") || action.Text.StartsWith("Alarm") || action.Text.StartsWith("Reboot"))
                        action.Enabled = connected;
                devicesMenu.DropDownItems.Add(item);
            }
            if (DeviceDatabase.Instance.Devices.Count == 0)
                devicesMenu.DropDownItems.Add(new ToolStripMenuItem("(no devices found)") { Enabled = false });
        }

        private void NameDevice(int id)
        {
            DeviceData data = DeviceDatabase.Instance.Get(id);
            string name = AskText("Name Device", "Name of the logger with serial number " + data.SerialNumber + ":", data.Name ?? "");
            // Cancel gives null and a blank entry gives an empty string; both keep the old name.
            if (!string.IsNullOrEmpty(name))
                data.Name = name;
        }

        private void RemoveDevice(int id)
        {
            if (MessageBox.Show(this, "Remove " + DeviceDatabase.Instance.DeviceName(id) + " from the known devices?", "Remove Device",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                DeviceDatabase.Instance.Remove(id);
        }

        private void DownloadAll(int id)
        {
            // Results go into this window's chart, and DownloadComplete reports the end.
            BranoRaDownloadAction action = new BranoRaDownloadAction(id, chart);
            action.DownloadDeviceInfo = true;
            action.DownloadSensorInfoList = true;
            action.DownloadAllData = true;
            action.BeginExecute(new BranoRaDownloadAction.CompleteCallbackDelegate(DownloadComplete));
        }

        /// <summary>
        /// Downloads the samples between two times, from one port or all, as a small dialog asks.
        /// </summary>
        private void DownloadRange(int id)
        {
            using (Form dialog = new Form())
            {
                // The range defaults to the 24 hours up to now.
                DateTimePicker from = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm", Value = DateTime.Now.AddDays(-1), Location = new Point(90, 12), Width = 180 };
                DateTimePicker to = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm", Value = DateTime.Now, Location = new Point(90, 42), Width = 180 };
                ComboBox port = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(90, 72), Width = 180 };
                port.Items.Add("All sensors");
                for (int p = 1; p <= 8; p++)
                    port.Items.Add("Sensor " + p);
                port.SelectedIndex = 0;
                dialog.Controls.AddRange(new Control[] {
                    new Label { Text = "From:", Location = new Point(12, 15), Width = 70 }, from,
                    new Label { Text = "To:", Location = new Point(12, 45), Width = 70 }, to,
                    new Label { Text = "Sensor:", Location = new Point(12, 75), Width = 70 }, port });
                if (AskDialog(dialog, "Download Time Range", 110) != DialogResult.OK)
                    return;
                BranoRaDownloadAction action = new BranoRaDownloadAction(id, chart);
                action.DownloadDeviceInfo = true;
                action.DownloadSensorInfoList = true;
                action.DownloadData = true;
                action.SelectedStart = from.Value;
                action.SelectedLast = to.Value;
                // Index 0 is All sensors and maps to -1; Sensor 3, at index 3, maps to port 2.
                action.Port = port.SelectedIndex - 1;
                action.BeginExecute(new BranoRaDownloadAction.CompleteCallbackDelegate(DownloadComplete));
            }
        }

        private void ShowDeviceInformation(int id)
        {
            // No chart is passed, so nothing is plotted. DownloadDebugInfo makes DownloadComplete
            // show the results in a text window.
            BranoRaDownloadAction action = new BranoRaDownloadAction(id, null);
            action.DownloadDeviceInfo = true;
            action.DownloadSensorInfoList = true;
            action.DownloadCurrent = true;
            action.DownloadDebugInfo = true;
            action.BeginExecute(new BranoRaDownloadAction.CompleteCallbackDelegate(DownloadComplete));
        }

        private void RebootToBootloader(int id)
        {
            if (MessageBox.Show(this, "Reboot " + DeviceDatabase.Instance.DeviceName(id) + " to its bootloader?", "Reboot to Bootloader",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            BranoRaDownloadAction action = new BranoRaDownloadAction(id, null);
            action.RebootToBootloader = true;
            action.BeginExecute(new BranoRaDownloadAction.CompleteCallbackDelegate(DownloadComplete));
        }

        /// <summary>
        /// The end of an action, on the download thread: an error is shown; device information is
        /// shown in a text window; else the status line tells that it is done.
        /// </summary>
        private void DownloadComplete(BranoRaDownloadAction action, Exception e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new BranoRaDownloadAction.CompleteCallbackDelegate(DownloadComplete), action, e);
                return;
            }
            string name = action.DeviceName;
            // The checks run in order. An aborted action only notes it in the status line, and any
            // other error also shows a message box. Only when there is no error does the kind of
            // action decide the report.
            if (e != null && action.Aborted)
                debug("Download from " + name + " aborted.");
            else if (e != null)
            {
                debug("Error with " + name + ": " + e.Message);
                MessageBox.Show(this, e.Message, "Error with " + name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else if (action.DownloadDebugInfo)
            {
                string text = action.DeviceInfo + Environment.NewLine + string.Join(Environment.NewLine, action.SensorInfoList.Cast<object>()) + Environment.NewLine
                    + action.Current + Environment.NewLine + action.DebugInfo;
                Form window = new Form { Text = "Device Information - " + name, ClientSize = new Size(600, 500) };
                // Line ends are first reduced to \n and then all widened to Environment.NewLine,
                // so text with bare \n still breaks into lines in the text box.
                window.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill,
                    Font = new Font(FontFamily.GenericMonospace, 9), Text = text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine) });
                window.Show(this);
            }
            else if (action.RebootToBootloader)
                debug(name + " is rebooting to its bootloader.");
            else
                debug("Download from " + name + " complete.");
        }

        /// <summary>
        /// Shows dialog with OK and Cancel below its controls, which end at height.
        /// </summary>
        private DialogResult AskDialog(Form dialog, string caption, int height)
        {
            // Example: height 80 puts the buttons at y 80 and makes the client area 290 by 115.
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(110, height) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(195, height) };
            dialog.Controls.Add(ok);
            dialog.Controls.Add(cancel);
            dialog.AcceptButton = ok;
            dialog.CancelButton = cancel;
            dialog.Text = caption;
            dialog.ClientSize = new Size(290, height + 35);
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MaximizeBox = dialog.MinimizeBox = dialog.ShowInTaskbar = false;
            dialog.StartPosition = FormStartPosition.CenterParent;
            // Shown modally over this window. The caller creates the dialog and disposes of it.
            return dialog.ShowDialog(this);
        }

        /// <summary>
        /// Asks for one line of text; null when cancelled.
        /// </summary>
        private string AskText(string caption, string prompt, string value)
        {
            using (Form dialog = new Form())
            {
                TextBox text = new TextBox { Text = value, Location = new Point(12, 35), Width = 265 };
                dialog.Controls.Add(new Label { Text = prompt, Location = new Point(12, 10), Width = 265 });
                dialog.Controls.Add(text);
                // The text is trimmed before it is returned.
                return AskDialog(dialog, caption, 70) == DialogResult.OK ? text.Text.Trim() : null;
            }
        }

        /// <summary>
        /// Builds the menus and the status line. The Devices menu gets only its two fixed items
        /// here. The chart is not part of this layout; the constructor adds it afterwards.
        /// </summary>
        private void InitializeComponent()
        {
            this.menuStrip = new System.Windows.Forms.MenuStrip();
            this.fileMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.exitMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.devicesMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.viewMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.celsiusMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.fahrenheitMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.legendMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolsMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.diagnosticsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.statusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.deviceStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.menuStrip.SuspendLayout();
            this.statusStrip.SuspendLayout();
            this.SuspendLayout();
            //
            // menuStrip
            //
            this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.fileMenu, this.viewMenu, this.devicesMenu, this.toolsMenu });
            this.menuStrip.Name = "menuStrip";
            this.menuStrip.Text = "menuStrip";
            //
            // fileMenu
            //
            this.fileMenu.DropDownItems.Add("&Open...", null, new System.EventHandler(this.openMenuItem_Click));
            this.fileMenu.DropDownItems.Add("&Save", null, delegate { Save(chart.Filename); });
            this.fileMenu.DropDownItems.Add("Save &As...", null, delegate { Save(null); });
            this.fileMenu.DropDownItems.Add("&Print...", null, delegate { chart.Print(); });
            this.fileMenu.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
            this.fileMenu.DropDownItems.Add("Sign &In...", null, new System.EventHandler(this.signInMenuItem_Click));
            this.fileMenu.DropDownItems.Add("Sign O&ut", null, delegate { UserInfo.Instance.SetUserInfo("", ""); debug("Signed out"); });
            this.fileMenu.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
            this.fileMenu.DropDownItems.Add(this.exitMenuItem);
            this.fileMenu.Name = "fileMenu";
            this.fileMenu.Text = "&File";
            this.exitMenuItem.Name = "exitMenuItem";
            this.exitMenuItem.Text = "E&xit";
            this.exitMenuItem.Click += new System.EventHandler(this.exitMenuItem_Click);
            //
            // viewMenu
            //
            this.celsiusMenuItem.Text = "&Celsius";
            this.celsiusMenuItem.Checked = true;
            this.celsiusMenuItem.Click += delegate { SetUnits(Temperature.Units.CELSIUS); };
            this.fahrenheitMenuItem.Text = "&Fahrenheit";
            this.fahrenheitMenuItem.Click += delegate { SetUnits(Temperature.Units.FAHRENHEIGHT); };
            this.legendMenuItem.Text = "&Legend";
            this.legendMenuItem.Checked = true;
            this.legendMenuItem.Click += delegate { legendMenuItem.Checked = !legendMenuItem.Checked; chart.UpdateLegend(legendMenuItem.Checked, LegendPos.Bottom); };
            this.viewMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { this.celsiusMenuItem, this.fahrenheitMenuItem, new System.Windows.Forms.ToolStripSeparator(), this.legendMenuItem });
            this.viewMenu.DropDownItems.Add("&Device Status", null, delegate { DeviceStatusWindow.Instance.Visible = true; });
            this.viewMenu.Name = "viewMenu";
            this.viewMenu.Text = "&View";
            //
            // devicesMenu: filled each time it opens
            //
            this.devicesMenu.DropDownItems.Add("&Ranges to Scan...", null, delegate { new DevicePortRangesDialog().ShowDialog(this); });
            this.devicesMenu.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
            this.devicesMenu.Name = "devicesMenu";
            this.devicesMenu.Text = "&Devices";
            this.devicesMenu.DropDownOpening += new System.EventHandler(this.devicesMenu_DropDownOpening);
            //
            // toolsMenu
            //
            this.toolsMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { this.diagnosticsMenuItem });
            this.toolsMenu.DropDownItems.Add("&E-mail Alert Settings...", null, delegate { new EmailAlertSettingsDialog().ShowDialog(this); });
            this.toolsMenu.DropDownItems.Add("E-mail Alert &History", null, delegate { EmailAlertHistoryWindow.ShowWindow(); });
            this.toolsMenu.Name = "toolsMenu";
            this.toolsMenu.Text = "&Tools";
            this.diagnosticsMenuItem.Name = "diagnosticsMenuItem";
            this.diagnosticsMenuItem.Text = "&Diagnostics";
            this.diagnosticsMenuItem.Click += new System.EventHandler(this.diagnosticsMenuItem_Click);
            //
            // statusStrip
            //
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.statusLabel, this.deviceStatusLabel });
            this.statusLabel.Spring = true;
            this.statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.deviceStatusLabel.Name = "deviceStatusLabel";
            this.deviceStatusLabel.Text = "Devices: OK";
            this.deviceStatusLabel.Click += delegate { DeviceStatusWindow.Instance.Visible = true; };
            this.statusStrip.Name = "statusStrip";
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Text = "Ready";
            //
            // PlotWindow
            //
            this.ClientSize = new System.Drawing.Size(900, 600);
            this.Controls.Add(this.statusStrip);
            this.Controls.Add(this.menuStrip);
            this.MainMenuStrip = this.menuStrip;
            this.Name = "PlotWindow";
            this.Text = "BranoRa Reader";
            this.Shown += new System.EventHandler(this.PlotWindow_Shown);
            this.Resize += new System.EventHandler(this.PlotWindow_Resize);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PlotWindow_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.PlotWindow_FormClosed);
            this.menuStrip.ResumeLayout(false);
            this.menuStrip.PerformLayout();
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
