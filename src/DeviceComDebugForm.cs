/*
 * Displays a device's communication traffic and downloaded data in a window that starts hidden and
 * is shown or hidden through FormVisible. SetDeviceCom subscribes to the device's stream-change
 * and download events, then hands this form's text boxes to the device's current stream via
 * SetStream, so the stream writes sent and received traffic into them itself. Device events can
 * arrive on other threads, so text changes go through AddText and RemoveText, which marshal to the
 * UI thread and serialize on a lock on the form. The close button only hides the window; CloseForm
 * detaches from stream and device and really closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;

namespace BranoRa
{
    // Debug window showing the traffic of a device's stream
    //  and the data downloaded from the device.
    public class DeviceComDebugForm : Form
    {
        /// <summary>
        /// The stream currently holding references to this form's text boxes; it is replaced only
        /// through SetStream, which detaches the previous stream first.
        /// </summary>
        BranoRaStream _stream;
        /// <summary>
        /// Device whose events are subscribed; every handler returns early when the event's sender
        /// is any other device.
        /// </summary>
        DeviceCom _device_com;
        /// <summary>
        /// Set only by KillMe; OnClosing lets a close proceed only when this is true, otherwise it
        /// cancels the close and hides the form.
        /// </summary>
        bool _closing;
        private List<byte[]> _receive_buffer;

        private TextBox headerTextBox;
        private TextBox dataTextBox;
        private TextBox sentTextBox;
        private TextBox chatterTextBox;
        private Label headerLabel;
        private Label dataLabel;
        private Label sentLabel;
        private Label chatterLabel;
        private Label deviceInfoLabel;
        private TextBox deviceInfoTextBox;
        private TextBox sensorInfoTextBox;
        private Label sensorInfoLabel;
        private TextBox alarmInfoTextBox;
        private Label alarmInfoLabel;
        private TextBox debugInfoTextBox;
        private Label debugInfoLabel;
        private TextBox downloadItemTextBox;
        private Label downloadLabel;
        /// <summary>
        /// These four properties give the stream's send and receive roles their boxes: send is the
        /// sent box, receive the chatter box, receive-ascii the header box and receive-binary the
        /// data box; SetStream passes them to the stream.
        /// </summary>
        private TextBox SendTextBox
        {
            get { return sentTextBox; }
            set { sentTextBox = value; }
        }
        private TextBox ReceiveTextBox { get { return chatterTextBox; } set { chatterTextBox = value; } }
        private TextBox ReceiveAsciiTextBox { get { return headerTextBox; } set { headerTextBox = value; } }
        private TextBox ReceiveBinaryTextBox { get { return dataTextBox; } set { dataTextBox = value; } }

        // Report device opened information
        //  No listeners should make reference to the device after the close event
        public delegate void DeviceOpenedDelegate(DeviceComDebugForm sender);
        public event DeviceOpenedDelegate DeviceOpenedEvent;

        // Report device closed information
        //  No listeners should make reference to the device after the close event
        public delegate void DeviceClosedDelegate(DeviceComDebugForm sender);
        public event DeviceClosedDelegate DeviceClosedEvent;

        // Report dialog closed for any reason
        public delegate void DebugDialogClosedDelegate(Object sender);
        /// <summary>
        /// Raised from OnClosing on every close attempt, including those that are cancelled and
        /// only hide the window.
        /// </summary>
        public event DebugDialogClosedDelegate DebugDialogClosed;
        // initialize the states
        public DeviceComDebugForm()
        {
            InitializeComponent();

            _stream = null;
            _device_com = null;
            _closing = false;
            DeviceOpenedEvent = null;
            DeviceClosedEvent = null;
            DebugDialogClosed = null;
            _receive_buffer = new List<byte[]>();
            // Load is hooked before Show so Form_Load runs inside Show and hides the form before
            // it is first drawn; the form then has a window handle for Invoke and BeginInvoke
            // while staying invisible.
            Load += Form_Load;
            Show();
        }

        // minimze window before form is drawn on the screen.
        private void Form_Load(Object sender, EventArgs e)
        {
            this.Visible = false;
            this.Opacity = 0;
            this.ShowInTaskbar = false;
        }

        private void Form_Shown(Object sensor, EventArgs e)
        {
            this.Visible = false;
            this.Opacity = 100;
        }

        /// <summary>
        /// Appends every text box's contents to the file, each under a marker line, in the fixed
        /// order HEADER, DATA, SENT, CHATTER, DEVICE_INFO, ALARM_INFO, DEBUG_INFO, SENSOR_INFO,
        /// DOWNLOAD_ITEM; each marker after the first is preceded by a newline. File.AppendAllText
        /// creates the file if it does not exist. The controls' Text is read directly with no
        /// Invoke, so call this from the UI thread.
        /// </summary>
        public void AppendAllText(string filename)
        {
            File.AppendAllText(filename, "HEADER" + Environment.NewLine);
            File.AppendAllText(filename, headerTextBox.Text);
            File.AppendAllText(filename, Environment.NewLine + "DATA" + Environment.NewLine);
            File.AppendAllText(filename, dataTextBox.Text);
            File.AppendAllText(filename, Environment.NewLine + "SENT" + Environment.NewLine);
            File.AppendAllText(filename, sentTextBox.Text);
            File.AppendAllText(filename, Environment.NewLine + "CHATTER" + Environment.NewLine);
            File.AppendAllText(filename, chatterTextBox.Text);
            File.AppendAllText(filename, Environment.NewLine + "DEVICE_INFO" + Environment.NewLine);
            File.AppendAllText(filename, deviceInfoTextBox.Text);
            File.AppendAllText(filename, Environment.NewLine + "ALARM_INFO" + Environment.NewLine);
            File.AppendAllText(filename, alarmInfoTextBox.Text);
            File.AppendAllText(filename, Environment.NewLine + "DEBUG_INFO" + Environment.NewLine);
            File.AppendAllText(filename, debugInfoTextBox.Text);
            File.AppendAllText(filename, Environment.NewLine + "SENSOR_INFO" + Environment.NewLine);
            File.AppendAllText(filename, sensorInfoTextBox.Text);
            File.AppendAllText(filename, Environment.NewLine + "DOWNLOAD_ITEM" + Environment.NewLine);
            File.AppendAllText(filename, downloadItemTextBox.Text);
        }

        
        /// <summary>
        /// Keeps taskbar presence and opacity in step with visibility; OnClosing sets this to false
        /// when the close button is pressed.
        /// </summary>
        public bool FormVisible
        {
            get { return this.Visible; }
            set
            {
                if (value)
                {
                    this.ShowInTaskbar = true;
                    Opacity = 100;
                }
                else
                {
                    this.ShowInTaskbar = false;
                    Opacity = 0;
                }
                this.Visible = value;
            }
        }

        // Closes this form
        private void KillMe(Object o, EventArgs e)
        {
            // Runs on the UI thread through CloseForm; both detach steps happen before _closing is
            // set, so once Close reaches OnClosing no stream or device can still write into the
            // boxes.
            RemoveStreamEventHandlers();
            RemoveDeviceEventHandlers();
            _closing = true;
            Close();
        }

        // Close form and remove GUI
        public void CloseForm()
        {
            if (IsDisposed)
                return;
            // Invoke blocks the caller until KillMe has run on the UI thread; the IsDisposed check
            // skips invoking on a form that is already gone.
            Invoke(new EventHandler(KillMe));
        }

        delegate void AddCallback(TextBox textbox, string s);
        /// <summary>
        /// If called off the UI thread, re-invokes itself synchronously on the box's thread; a null
        /// box is ignored and a disposed one skipped, and the append itself is done by
        /// LogTextBox.Append under the form's lock.
        /// </summary>
        private void AddText(TextBox textbox, string s)
        {
            if (textbox == null) return;
            if (textbox.InvokeRequired)
            {
                AddCallback d = new AddCallback(AddText);
                textbox.Invoke(d, new object[] { textbox, s });
            }
            else
            {
                if (!textbox.IsDisposed)
                    lock (this)
                    {
                        LogTextBox.Append(textbox, s);
                    }
            }
        }

        delegate void RemoveCallback(TextBox textbox, int count);
        /// <summary>
        /// Drops the first count characters from the box; a negative count or one beyond TextLength
        /// clears it, which is why callers pass -1 to clear. Zero does nothing. Example: text
        /// "abcdef" with count 2 leaves "cdef".
        /// </summary>
        private void RemoveText(TextBox textbox, int count)
        {
            if (textbox == null || count == 0) return;
            if (textbox.InvokeRequired)
            {
                RemoveCallback d = new RemoveCallback(RemoveText);
                textbox.Invoke(d, new object[] { textbox, count });
            }
            else
            {
                if (!textbox.IsDisposed)
                    lock (this)
                    {
                        if (count < 0 || count > textbox.TextLength)
                            textbox.ResetText();
                        else
                            textbox.Text = textbox.Text.Substring(count);
                    }
            }
        }

        // Remove Event Handlers
        private void RemoveDeviceEventHandlers()
        {
            // Same lock as SetDeviceCom and SetStream, so unsubscribing cannot interleave with
            // swapping the device.
            lock (this)
            {
                if (_device_com != null)
                {
                    _device_com.StreamChanged -= _device_StreamChanged;
                    // Removing a newly constructed delegate still works, because delegate equality
                    // compares the target object and the method.
                    _device_com.DownloadBlockComplete -= new DeviceCom.DownloadCompleteDelegate(_device_DownloadBlockComplete);
                    _device_com.DownloadComplete -= new DeviceCom.DownloadCompleteDelegate(_device_DownloadComplete);
                }
            }
        }

        // Set the device, locking while doing.
        // This needs to be robust against being called several times in the same newly created control.
        public void SetDeviceCom(DeviceCom device_com)
        {
            // Unsubscribing first means repeated calls never stack duplicate handlers. A null
            // device returns inside the lock before SetStream, so it leaves the previously
            // attached stream as it was.
            RemoveDeviceEventHandlers();
            lock (this)
            {
                _device_com = device_com;
                if (device_com == null)
                    return;
                _device_com.StreamChanged += _device_StreamChanged;
                _device_com.DownloadBlockComplete += _device_DownloadBlockComplete;
                _device_com.DownloadComplete += _device_DownloadComplete;
            }
            // Called after the lock is released; SetStream takes the same lock itself.
            SetStream(device_com.Stream);
        }

        // Check stream changes, and assign if assigned to same device
        void _device_StreamChanged(DeviceCom sender)
        {
            // If this device isn't the stream's device, don't
            // worry about it.
            if (sender != _device_com)
                return;
            // This stream belongs to the device.
            SetStream(_device_com.Stream);
        }

        // If the sensor info was changed, the sensor info text box needs to be reloaded.
        void _device_DownloadComplete(DeviceCom sender, DeviceDownloadInfo info, Exception e)
        {
            if (sender != _device_com)
                return;

            // If no exception occurred, get the new sensor info
            if (e != null)
                return;

            // Exact type match, so a subclass of DeviceSensorInfoList would not refresh the box;
            // the box is cleared with -1, then each sensor entry's ToString is appended in index
            // order.
            if (info.GetType() == typeof(DeviceSensorInfoList))
            {
                if (!sensorInfoTextBox.IsDisposed)
                {
                    RemoveText(sensorInfoTextBox, -1);
                    DeviceSensorInfoList sensor_info = (DeviceSensorInfoList)info;
                    for (int i = 0; i < sensor_info.Count(); i++)
                        AddText( sensorInfoTextBox, sensor_info[i].ToString());
                }
            }
        }

        // Show a downloaded block of sensor data of this device
        void _device_DownloadBlockComplete(DeviceCom sender, DeviceDownloadInfo info, Exception e)
        {
            // If this device isn't the stream's device, don't
            // worry about it.
            if (sender != _device_com)
                return;

            // Only DeviceSensorData blocks are shown; other download types are ignored.
            if (info.GetType() != typeof(DeviceSensorData))
                return;

            

            UpdateSensorDataTextBoxDelegate d = new UpdateSensorDataTextBoxDelegate(UpdateSensorDataTextBox);
            // BeginInvoke queues the update on the UI thread without blocking the thread that
            // raised the event.
            this.BeginInvoke(d, new object[] { downloadItemTextBox, (DeviceSensorData)info });
        }


        // Remove Event Handlers
        private void RemoveStreamEventHandlers()
        {
            // Nulling the stream's box properties is what stops that stream writing into this
            // form; the form never subscribes to stream events.
            lock (this)
            {
                if (_stream != null)
                {
                    _stream.ReceiveAsciiTextBox = null;
                    _stream.ReceiveBinaryTextBox = null;
                    _stream.ReceiveTextBox = null;
                    _stream.SendTextBox = null;
                }
            }
        }

        // Set the stream, locking while doing.
        // This needs to be robust against being called several times in the same newly created control.
        public void SetStream(BranoRaStream stream)
        {
            // Detaches the old stream before taking the new one; passing null leaves no stream
            // attached.
            RemoveStreamEventHandlers();
            lock (this)
            {
                _stream = stream;
                if (_stream == null)
                    return;
                _stream.ReceiveAsciiTextBox = ReceiveAsciiTextBox;
                _stream.ReceiveBinaryTextBox = ReceiveBinaryTextBox;
                _stream.ReceiveTextBox = ReceiveTextBox;
                _stream.SendTextBox = SendTextBox;
            }
        }

        // Update the measured values
        delegate void UpdateSensorDataTextBoxDelegate(TextBox textbox, DeviceSensorData block_data);
        /// <summary>
        /// Replaces the whole box with this block's items, one per line; items A and B give "A" +
        /// NewLine + "B" + NewLine.
        /// </summary>
        private void UpdateSensorDataTextBox(TextBox textbox, DeviceSensorData block_data)
        {
            if (IsDisposed)
                return;
            RemoveText(textbox, -1);
            string s = "";
            for (int i = 0; i < block_data.Items.Count; i++)
                s += block_data.Items[i].ToString() + Environment.NewLine;
            AddText(textbox, s);
        }

        // Make sure the parents know this thing is closing
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Raised before deciding whether to close or hide.
            if (DebugDialogClosed != null)
                DebugDialogClosed(this);

            // The close button just hides this form
            if (!_closing)
            {
                // Cancelling keeps the form and its handle alive, so later Invoke and BeginInvoke
                // calls from device events still have a target.
                e.Cancel = true;
                FormVisible = false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        // BEGIN WINDOWS GENERATED GUI
        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Layout: header and data boxes on top, sent and chatter below them, then device, alarm,
        /// debug and sensor info in a row, and the wide download box at the bottom; the form starts
        /// with zero opacity and no taskbar entry.
        /// </summary>
        private void InitializeComponent()
        {
            this.headerTextBox = new System.Windows.Forms.TextBox();
            this.dataTextBox = new System.Windows.Forms.TextBox();
            this.sentTextBox = new System.Windows.Forms.TextBox();
            this.chatterTextBox = new System.Windows.Forms.TextBox();
            this.headerLabel = new System.Windows.Forms.Label();
            this.dataLabel = new System.Windows.Forms.Label();
            this.sentLabel = new System.Windows.Forms.Label();
            this.chatterLabel = new System.Windows.Forms.Label();
            this.deviceInfoLabel = new System.Windows.Forms.Label();
            this.deviceInfoTextBox = new System.Windows.Forms.TextBox();
            this.sensorInfoTextBox = new System.Windows.Forms.TextBox();
            this.sensorInfoLabel = new System.Windows.Forms.Label();
            this.alarmInfoTextBox = new System.Windows.Forms.TextBox();
            this.alarmInfoLabel = new System.Windows.Forms.Label();
            this.debugInfoTextBox = new System.Windows.Forms.TextBox();
            this.debugInfoLabel = new System.Windows.Forms.Label();
            this.downloadItemTextBox = new System.Windows.Forms.TextBox();
            this.downloadLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // headerTextBox
            // 
            this.headerTextBox.Location = new System.Drawing.Point(12, 32);
            this.headerTextBox.Multiline = true;
            this.headerTextBox.Name = "headerTextBox";
            this.headerTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.headerTextBox.Size = new System.Drawing.Size(335, 76);
            this.headerTextBox.TabIndex = 0;
            // 
            // dataTextBox
            // 
            this.dataTextBox.Location = new System.Drawing.Point(353, 32);
            this.dataTextBox.Multiline = true;
            this.dataTextBox.Name = "dataTextBox";
            this.dataTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.dataTextBox.Size = new System.Drawing.Size(350, 76);
            this.dataTextBox.TabIndex = 1;
            // 
            // sentTextBox
            // 
            this.sentTextBox.Location = new System.Drawing.Point(12, 134);
            this.sentTextBox.Multiline = true;
            this.sentTextBox.Name = "sentTextBox";
            this.sentTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.sentTextBox.Size = new System.Drawing.Size(335, 60);
            this.sentTextBox.TabIndex = 2;
            // 
            // chatterTextBox
            // 
            this.chatterTextBox.Location = new System.Drawing.Point(353, 134);
            this.chatterTextBox.Multiline = true;
            this.chatterTextBox.Name = "chatterTextBox";
            this.chatterTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.chatterTextBox.Size = new System.Drawing.Size(350, 60);
            this.chatterTextBox.TabIndex = 3;
            // 
            // headerLabel
            // 
            this.headerLabel.AutoSize = true;
            this.headerLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.headerLabel.Location = new System.Drawing.Point(134, 9);
            this.headerLabel.Name = "headerLabel";
            this.headerLabel.Size = new System.Drawing.Size(62, 20);
            this.headerLabel.TabIndex = 4;
            this.headerLabel.Text = "Header";
            // 
            // dataLabel
            // 
            this.dataLabel.AutoSize = true;
            this.dataLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.dataLabel.Location = new System.Drawing.Point(492, 9);
            this.dataLabel.Name = "dataLabel";
            this.dataLabel.Size = new System.Drawing.Size(44, 20);
            this.dataLabel.TabIndex = 5;
            this.dataLabel.Text = "Data";
            // 
            // sentLabel
            // 
            this.sentLabel.AutoSize = true;
            this.sentLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.sentLabel.Location = new System.Drawing.Point(144, 111);
            this.sentLabel.Name = "sentLabel";
            this.sentLabel.Size = new System.Drawing.Size(43, 20);
            this.sentLabel.TabIndex = 6;
            this.sentLabel.Text = "Sent";
            // 
            // chatterLabel
            // 
            this.chatterLabel.AutoSize = true;
            this.chatterLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.chatterLabel.Location = new System.Drawing.Point(492, 111);
            this.chatterLabel.Name = "chatterLabel";
            this.chatterLabel.Size = new System.Drawing.Size(62, 20);
            this.chatterLabel.TabIndex = 7;
            this.chatterLabel.Text = "Chatter";
            // 
            // deviceInfoLabel
            // 
            this.deviceInfoLabel.AutoSize = true;
            this.deviceInfoLabel.Location = new System.Drawing.Point(53, 197);
            this.deviceInfoLabel.Name = "deviceInfoLabel";
            this.deviceInfoLabel.Size = new System.Drawing.Size(59, 13);
            this.deviceInfoLabel.TabIndex = 8;
            this.deviceInfoLabel.Text = "DeviceInfo";
            // 
            // deviceInfoTextBox
            // 
            this.deviceInfoTextBox.Location = new System.Drawing.Point(12, 213);
            this.deviceInfoTextBox.Multiline = true;
            this.deviceInfoTextBox.Name = "deviceInfoTextBox";
            this.deviceInfoTextBox.ReadOnly = true;
            this.deviceInfoTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.deviceInfoTextBox.Size = new System.Drawing.Size(162, 69);
            this.deviceInfoTextBox.TabIndex = 9;
            // 
            // sensorInfoTextBox
            // 
            this.sensorInfoTextBox.Location = new System.Drawing.Point(536, 213);
            this.sensorInfoTextBox.Multiline = true;
            this.sensorInfoTextBox.Name = "sensorInfoTextBox";
            this.sensorInfoTextBox.ReadOnly = true;
            this.sensorInfoTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.sensorInfoTextBox.Size = new System.Drawing.Size(167, 69);
            this.sensorInfoTextBox.TabIndex = 11;
            // 
            // sensorInfoLabel
            // 
            this.sensorInfoLabel.AutoSize = true;
            this.sensorInfoLabel.Location = new System.Drawing.Point(584, 197);
            this.sensorInfoLabel.Name = "sensorInfoLabel";
            this.sensorInfoLabel.Size = new System.Drawing.Size(58, 13);
            this.sensorInfoLabel.TabIndex = 10;
            this.sensorInfoLabel.Text = "SensorInfo";
            // 
            // alarmInfoTextBox
            // 
            this.alarmInfoTextBox.Location = new System.Drawing.Point(180, 213);
            this.alarmInfoTextBox.Multiline = true;
            this.alarmInfoTextBox.Name = "alarmInfoTextBox";
            this.alarmInfoTextBox.ReadOnly = true;
            this.alarmInfoTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.alarmInfoTextBox.Size = new System.Drawing.Size(164, 69);
            this.alarmInfoTextBox.TabIndex = 13;
            // 
            // alarmInfoLabel
            // 
            this.alarmInfoLabel.AutoSize = true;
            this.alarmInfoLabel.Location = new System.Drawing.Point(238, 197);
            this.alarmInfoLabel.Name = "alarmInfoLabel";
            this.alarmInfoLabel.Size = new System.Drawing.Size(51, 13);
            this.alarmInfoLabel.TabIndex = 12;
            this.alarmInfoLabel.Text = "AlarmInfo";
            // 
            // debugInfoTextBox
            // 
            this.debugInfoTextBox.Location = new System.Drawing.Point(350, 213);
            this.debugInfoTextBox.Multiline = true;
            this.debugInfoTextBox.Name = "debugInfoTextBox";
            this.debugInfoTextBox.ReadOnly = true;
            this.debugInfoTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.debugInfoTextBox.Size = new System.Drawing.Size(180, 69);
            this.debugInfoTextBox.TabIndex = 15;
            // 
            // debugInfoLabel
            // 
            this.debugInfoLabel.AutoSize = true;
            this.debugInfoLabel.Location = new System.Drawing.Point(411, 197);
            this.debugInfoLabel.Name = "debugInfoLabel";
            this.debugInfoLabel.Size = new System.Drawing.Size(57, 13);
            this.debugInfoLabel.TabIndex = 14;
            this.debugInfoLabel.Text = "DebugInfo";
            // 
            // downloadItemTextBox
            // 
            this.downloadItemTextBox.Location = new System.Drawing.Point(12, 301);
            this.downloadItemTextBox.Multiline = true;
            this.downloadItemTextBox.Name = "downloadItemTextBox";
            this.downloadItemTextBox.ReadOnly = true;
            this.downloadItemTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.downloadItemTextBox.Size = new System.Drawing.Size(691, 124);
            this.downloadItemTextBox.TabIndex = 20;
            // 
            // downloadLabel
            // 
            this.downloadLabel.AutoSize = true;
            this.downloadLabel.Location = new System.Drawing.Point(329, 285);
            this.downloadLabel.Name = "downloadLabel";
            this.downloadLabel.Size = new System.Drawing.Size(55, 13);
            this.downloadLabel.TabIndex = 22;
            this.downloadLabel.Text = "Download";
            // 
            // BranoRaDeviceDebugForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(715, 437);
            this.Controls.Add(this.downloadLabel);
            this.Controls.Add(this.downloadItemTextBox);
            this.Controls.Add(this.debugInfoTextBox);
            this.Controls.Add(this.debugInfoLabel);
            this.Controls.Add(this.alarmInfoTextBox);
            this.Controls.Add(this.alarmInfoLabel);
            this.Controls.Add(this.sensorInfoTextBox);
            this.Controls.Add(this.sensorInfoLabel);
            this.Controls.Add(this.deviceInfoTextBox);
            this.Controls.Add(this.deviceInfoLabel);
            this.Controls.Add(this.chatterLabel);
            this.Controls.Add(this.sentLabel);
            this.Controls.Add(this.dataLabel);
            this.Controls.Add(this.headerLabel);
            this.Controls.Add(this.chatterTextBox);
            this.Controls.Add(this.sentTextBox);
            this.Controls.Add(this.dataTextBox);
            this.Controls.Add(this.headerTextBox);
            this.Name = "BranoRaDeviceDebugForm";
            this.Opacity = 0;
            this.ShowInTaskbar = false;
            this.Text = "Communcations Debug";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    } // end DeviceComDebugForm
}
