/*
 * Edits the shared list of port ranges that device scans use, through the
 * DevicePortRangesToScanDatabase singleton. Each button changes the database and then rebuilds the
 * list box from it, so the list always shows the database rather than any local copy. Input is
 * checked only by the range constructors and the database. Anything they throw is shown as an
 * error, and nothing is added.
 */
using System;
using System.Windows.Forms;

namespace BranoRa
{
    /// <summary>
    /// Lists the port ranges to scan and adds a serial range (first and last COM port) or an IP
    /// range (an address in which any part may be *, or a host name), removes one or clears all.
    /// </summary>
    public class DevicePortRangesDialog : Form
    {
        private ListBox rangesListBox;
        private Label ipLabel;
        private TextBox ipTextBox;
        private Button addIpButton;
        private Label serialLabel;
        private TextBox firstComTextBox;
        private TextBox lastComTextBox;
        private Button addSerialButton;
        private Button removeButton;
        private Button clearButton;
        private Button closeButton;

        public DevicePortRangesDialog()
        {
            InitializeComponent();
            ShowRanges();
        }

        private void ShowRanges()
        {
            rangesListBox.Items.Clear();
            foreach (DevicePortRange range in DevicePortRangesToScanDatabase.Instance)
                rangesListBox.Items.Add(new RangeItem(range));
        }

        /// <summary>A list entry showing a range as "IP address" or "Serial COMa - COMb".</summary>
        private class RangeItem
        {
            /// <summary>
            /// Kept so that Remove can hand the database the very object that was listed.
            /// </summary>
            public readonly DevicePortRange Range;
            public RangeItem(DevicePortRange range) { Range = range; }
            public override string ToString()
            {
                if (Range.Connection == DevicePort.ConnectionType.Serial)
                    return "Serial " + Range.StartAddress + " - " + Range.EndAddress;
                return "IP " + Range.StartAddress;
            }
        }

        /// <summary>
        /// Taking a factory rather than a finished range puts the constructor's own validation
        /// errors in the same catch as a failed Add. A bad entry then shows its message and leaves
        /// the list as it was.
        /// </summary>
        private void Add(Func<DevicePortRange> make)
        {
            try
            {
                DevicePortRangesToScanDatabase.Instance.Add(make());
                ShowRanges();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Invalid range", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void addIpButton_Click(object sender, EventArgs e)
        {
            string address = ipTextBox.Text.Trim();
            // A blank IP field is ignored without a message.
            if (address.Length > 0)
                Add(() => new DeviceIPPortRange(address));
        }

        private void addSerialButton_Click(object sender, EventArgs e)
        {
            string first = firstComTextBox.Text.Trim().ToUpper();
            string last = lastComTextBox.Text.Trim().ToUpper();
            // A blank last port makes a one-port range: "com3" with the last field blank becomes
            // COM3 - COM3.
            if (last.Length == 0)
                last = first;
            Add(() => new DeviceSerialPortRange(first, last));
        }

        private void removeButton_Click(object sender, EventArgs e)
        {
            RangeItem item = rangesListBox.SelectedItem as RangeItem;
            // With nothing selected the button does nothing.
            if (item != null)
            {
                DevicePortRangesToScanDatabase.Instance.Remove(item.Range);
                ShowRanges();
            }
        }

        private void clearButton_Click(object sender, EventArgs e)
        {
            DevicePortRangesToScanDatabase.Instance.Clear();
            ShowRanges();
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void InitializeComponent()
        {
            this.rangesListBox = new System.Windows.Forms.ListBox();
            this.ipLabel = new System.Windows.Forms.Label();
            this.ipTextBox = new System.Windows.Forms.TextBox();
            this.addIpButton = new System.Windows.Forms.Button();
            this.serialLabel = new System.Windows.Forms.Label();
            this.firstComTextBox = new System.Windows.Forms.TextBox();
            this.lastComTextBox = new System.Windows.Forms.TextBox();
            this.addSerialButton = new System.Windows.Forms.Button();
            this.removeButton = new System.Windows.Forms.Button();
            this.clearButton = new System.Windows.Forms.Button();
            this.closeButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //
            // rangesListBox
            //
            this.rangesListBox.Location = new System.Drawing.Point(12, 12);
            this.rangesListBox.Name = "rangesListBox";
            this.rangesListBox.Size = new System.Drawing.Size(300, 160);
            //
            // removeButton, clearButton
            //
            this.removeButton.Location = new System.Drawing.Point(320, 12);
            this.removeButton.Name = "removeButton";
            this.removeButton.Size = new System.Drawing.Size(90, 25);
            this.removeButton.Text = "Remove";
            this.removeButton.Click += new System.EventHandler(this.removeButton_Click);
            this.clearButton.Location = new System.Drawing.Point(320, 43);
            this.clearButton.Name = "clearButton";
            this.clearButton.Size = new System.Drawing.Size(90, 25);
            this.clearButton.Text = "Clear all";
            this.clearButton.Click += new System.EventHandler(this.clearButton_Click);
            //
            // ip range
            //
            this.ipLabel.Location = new System.Drawing.Point(12, 185);
            this.ipLabel.Size = new System.Drawing.Size(300, 18);
            this.ipLabel.Text = "IP address (e.g. 192.168.1.*) or host name:";
            this.ipTextBox.Location = new System.Drawing.Point(12, 205);
            this.ipTextBox.Name = "ipTextBox";
            this.ipTextBox.Size = new System.Drawing.Size(300, 20);
            this.addIpButton.Location = new System.Drawing.Point(320, 203);
            this.addIpButton.Name = "addIpButton";
            this.addIpButton.Size = new System.Drawing.Size(90, 25);
            this.addIpButton.Text = "Add IP";
            this.addIpButton.Click += new System.EventHandler(this.addIpButton_Click);
            //
            // serial range
            //
            this.serialLabel.Location = new System.Drawing.Point(12, 235);
            this.serialLabel.Size = new System.Drawing.Size(300, 18);
            this.serialLabel.Text = "Serial ports, first and last (e.g. COM1 and COM4):";
            this.firstComTextBox.Location = new System.Drawing.Point(12, 255);
            this.firstComTextBox.Name = "firstComTextBox";
            this.firstComTextBox.Size = new System.Drawing.Size(145, 20);
            this.lastComTextBox.Location = new System.Drawing.Point(167, 255);
            this.lastComTextBox.Name = "lastComTextBox";
            this.lastComTextBox.Size = new System.Drawing.Size(145, 20);
            this.addSerialButton.Location = new System.Drawing.Point(320, 253);
            this.addSerialButton.Name = "addSerialButton";
            this.addSerialButton.Size = new System.Drawing.Size(90, 25);
            this.addSerialButton.Text = "Add serial";
            this.addSerialButton.Click += new System.EventHandler(this.addSerialButton_Click);
            //
            // closeButton
            //
            this.closeButton.Location = new System.Drawing.Point(320, 295);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new System.Drawing.Size(90, 25);
            this.closeButton.Text = "Close";
            this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
            //
            // DevicePortRangesDialog
            //
            this.ClientSize = new System.Drawing.Size(422, 332);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.rangesListBox, this.removeButton, this.clearButton, this.ipLabel, this.ipTextBox, this.addIpButton,
                this.serialLabel, this.firstComTextBox, this.lastComTextBox, this.addSerialButton, this.closeButton });
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DevicePortRangesDialog";
            this.ShowInTaskbar = false;
            this.Text = "Ranges to Scan";
            this.ResumeLayout(false);
        }
    }
}
