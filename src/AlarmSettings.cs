/*
 * Shows a dialog with a device's name and its alarm settings, which are fetched in the background.
 * The constructor looks the device up and starts a download that asks for alarm info.
 * DownloadComplete moves back to the GUI thread and writes the result into the label. Closing the
 * dialog aborts a download that is still running. download_action is non-null only while a
 * download is pending, and that is how the closing handler tells whether anything is left to stop.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;

namespace BranoRa
{
    public class AlarmSettings : Form
    {
        /// <summary>
        /// Holds the pending download and is set back to null once it completes or is aborted, so
        /// FormClosing never aborts a finished action.
        /// </summary>
        private BranoRaDownloadAction download_action;

        private Label label1;
        private Label deviceNameLabel;
        private Button closeButton;
        private Label alarmInfoLabel;

        private IContainer components = null;

        public AlarmSettings(int device_data_id)
        {
            download_action = null;

            InitializeComponent();

            DeviceData data = DeviceDatabase.Instance.Get(device_data_id);
            if (data != null)
            {
                deviceNameLabel.Text = data.Name;

                // The null second argument is passed as-is, and DownloadAlarmInfo must be set
                // before BeginExecute starts the work.
                download_action = new BranoRaDownloadAction(device_data_id,null);
                download_action.DownloadAlarmInfo = true;  // Make sure we get the alarm info

                // If starting the download throws, the label shows the unknown text and no
                // completion callback is expected.
                try { download_action.BeginExecute(new BranoRaDownloadAction.CompleteCallbackDelegate(DownloadComplete)); }
                catch (System.Exception e)
                {
                    Debug.status("Error occurred while downloading alarm settings.");
                    Debug.log(e.Message + Environment.NewLine + e.StackTrace);
                    alarmInfoLabel.Text = "Unknown alarm settings";
                }
            }
            else
            {
                deviceNameLabel.Text = "Unknown device";
                alarmInfoLabel.Text = "Unknown alarm settings";
            }
        }

        public void DownloadComplete(BranoRaDownloadAction action, Exception e)
        {
            // THIS METHOD MAY BE CALLED FROM A THREAD OTHER THAN THE MAIN GUI THREAD!  IF THIS CODE NEEDS TO DO SOMETHING OR
            // CALL A FUNCTION THAT MUST RUN IN THE MAIN GUI THREAD, USE this.Invoke() TO MAKE IT RUN THERE!!

            if (this.InvokeRequired)
            {
                DownloadCompleteDelegate cb = new DownloadCompleteDelegate(DownloadComplete);
                // Invoke blocks this worker thread until the same method has run again on the GUI
                // thread, where InvokeRequired is false and the else branch runs.
                this.Invoke(cb, new object[] { action, e });
            }
            else
            { // Now we can assume we're in the main thread.

                // A null AlarmInfo and a reply with Known false both fall back to the same unknown
                // text.
                if (action.AlarmInfo == null || !action.AlarmInfo.Known) //no connection or unsupported device
                {
                    alarmInfoLabel.Text = "Unknown alarm settings";
                }
                else
                {
                    alarmInfoLabel.Text = action.AlarmInfo.ToString();
                }

                download_action = null;
            }
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void AlarmSettings_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Abort the settings fetch if it is still going when the user closes the dialog
            if (download_action != null && !download_action.Aborted)
            {
                download_action.AbortActions();
                download_action = null;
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

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.deviceNameLabel = new System.Windows.Forms.Label();
            this.closeButton = new System.Windows.Forms.Button();
            this.alarmInfoLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(28, 24);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(68, 20);
            this.label1.TabIndex = 0;
            this.label1.Text = "Device:";
            // 
            // deviceNameLabel
            // 
            this.deviceNameLabel.AutoSize = true;
            this.deviceNameLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.deviceNameLabel.Location = new System.Drawing.Point(102, 24);
            this.deviceNameLabel.Name = "deviceNameLabel";
            this.deviceNameLabel.Size = new System.Drawing.Size(0, 20);
            this.deviceNameLabel.TabIndex = 4;
            // 
            // closeButton
            // 
            this.closeButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.closeButton.Location = new System.Drawing.Point(353, 381);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new System.Drawing.Size(75, 28);
            this.closeButton.TabIndex = 6;
            this.closeButton.Text = "Close";
            this.closeButton.UseVisualStyleBackColor = true;
            this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
            // 
            // alarmInfoLabel
            // 
            this.alarmInfoLabel.AutoSize = true;
            this.alarmInfoLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.alarmInfoLabel.Location = new System.Drawing.Point(32, 48);
            this.alarmInfoLabel.Name = "alarmInfoLabel";
            this.alarmInfoLabel.Size = new System.Drawing.Size(101, 20);
            this.alarmInfoLabel.TabIndex = 7;
            this.alarmInfoLabel.Text = "Please wait...";
            // 
            // AlarmSettings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Red;
            this.ClientSize = new System.Drawing.Size(732, 421);
            this.Controls.Add(this.alarmInfoLabel);
            this.Controls.Add(this.closeButton);
            this.Controls.Add(this.deviceNameLabel);
            this.Controls.Add(this.label1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AlarmSettings";
            this.ShowInTaskbar = false;
            this.Text = "Alarm Settings";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.AlarmSettings_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        delegate void DownloadCompleteDelegate(BranoRaDownloadAction action,Exception e);
    }
}
