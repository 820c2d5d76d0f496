/*
 * Window that lists the email alert history as one coloured label per entry in EmailAlertLog.
 * Instance creates a single window lazily. The constructor registers Shutdown for program exit and
 * fills the panel once through CopyAlertOperator, so the list is a snapshot that does not change
 * while the window is open. Closing the window clears the instance, so the next ShowWindow builds
 * a new window from the current log.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BranoRa
{
    /// <summary>
    /// Shows a log of email alert history
    /// </summary>
    public class EmailAlertHistoryWindow : Form
    {
        // Lazy initialized singleton
        private static volatile EmailAlertHistoryWindow instance = null;
        private static object syncRoot = new Object();
        /// <summary>
        /// Set from the panel's background in each constructor and used as the background of every
        /// alert label.
        /// </summary>
        private static Color normal_color = new Color();
        private static Color highlight_color = Color.LightBlue;

        /// <summary>
        /// Intended to be running before this constructor is called.
        /// </summary>
        public EmailAlertHistoryWindow()
        {
            BranoRaExit.AddCallback(Shutdown);
            InitializeComponent();
            // Must run after InitializeComponent, which creates alertPanel, and before
            // CopyToTextBox, whose labels read normal_color.
            normal_color = alertPanel.BackColor;
            CopyToTextBox();
        }

        /// <summary>
        /// Check to see if initialized.
        /// </summary>
        public static bool IsInitialized
        {
            get { return instance != null; }
        }

        /// <summary>
        /// Get the singleton instance.  Creating the object
        /// if it does not already exist.
        /// </summary>
        public static EmailAlertHistoryWindow Instance
        {
            get {
                // Double-checked locking on syncRoot. Creating the window here also runs the
                // constructor's exit registration and log copy.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new EmailAlertHistoryWindow();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Creates the window if needed, shows it, restores it when minimized and brings it to the
        /// front.
        /// </summary>
        public static void ShowWindow()
        {
            // Make the window visible
            Instance.Visible = true;
            Instance.Opacity = 100;
            Instance.Activate();
            // If the window is minimized, restore it
            if (Instance.WindowState == FormWindowState.Minimized)
                Instance.WindowState = FormWindowState.Normal;
            Instance.BringToFront();
        }

        /// <summary>
        /// Clearing the instance under the lock that Instance uses makes the next access build a
        /// new window instead of returning this closed one.
        /// </summary>
        private void EmailAlertHistoryWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            lock (syncRoot)
            {
                instance = null;
            }
        }

        /// <summary>
        /// Visitor that runs once per logged alert and adds a label below the previous one; _y
        /// holds the running top offset.
        /// </summary>
        private class CopyAlertOperator : EmailAlertLog.Operator
        {
            EmailAlertHistoryWindow _window;

            public CopyAlertOperator(EmailAlertHistoryWindow window)
            {
                _window = window;
                _y = 0;
            }

            int _y;
            public override void apply(EmailAlertLog.Alert alert)
            {
                // Create descriptive elements
                string title = "Unknown Alert";
                string body = "";
                EmailAlertQueue.Message message = null;
                // An Alert sets only one of the two, and Message would win if both were set. The
                // title joins the summary with the time the alert was logged, and the body becomes
                // the tooltip.
                if (alert.Alarm != null)
                    message = alert.Alarm;
                if (alert.Message != null)
                    message = alert.Message;
                body = message.Body;
                title = message.Summary + ", generated " + alert.AddedDateTime.ToString();


                // Create a new label
                Label l = new Label();
                l.Name = "Label for " + title;

                l.Font = new Font("Microsoft Sans Serif", 12, FontStyle.Regular, GraphicsUnit.Point, (byte)(0));
                
                l.AutoSize = true;
                l.Text = title;
                l.BackColor = normal_color;
                _window.toolTip.SetToolTip(l, body);

                // Set color and text
                EmailAlertQueue.Message.MessageState stateToDisplay = EmailAlertQueue.Message.MessageState.INIT;
                // The state is read when the window is built; later changes do not show here.
                if (alert.Alarm != null)
                    stateToDisplay = alert.Alarm.State;
                else if (alert.Message != null)
                    stateToDisplay = alert.Message.State;

                // Failed states are red and bold, SENT is green and the rest are black. Each state
                // adds a note to the title; SEND_FAILED with Retries 3 gives "(email send failed
                // after 3 tries)".
                switch (stateToDisplay)
                {
                    case EmailAlertQueue.Message.MessageState.INIT:
                        l.ForeColor = Color.Black;
                        l.Font = new Font("Microsoft Sans Serif", 12, FontStyle.Regular, GraphicsUnit.Point, (byte)(0));
                        break;

                    case EmailAlertQueue.Message.MessageState.DOWNLOAD_QUEUED:
                        l.ForeColor = Color.Black;
                        l.Font = new Font("Microsoft Sans Serif", 12, FontStyle.Regular, GraphicsUnit.Point, (byte)(0));
                        l.Text += " (download of alarm settings queued)";
                        break;

                    case EmailAlertQueue.Message.MessageState.DOWNLOADING:
                        l.ForeColor = Color.Black;
                        l.Font = new Font("Microsoft Sans Serif", 12, FontStyle.Regular, GraphicsUnit.Point, (byte)(0));
                        l.Text += " (downloading alarm settings)";
                        break;

                    case EmailAlertQueue.Message.MessageState.QUEUED:
                        l.ForeColor = Color.Black;
                        l.Font = new Font("Microsoft Sans Serif", 12, FontStyle.Regular, GraphicsUnit.Point, (byte)(0));
                        l.Text += " (email queued)";
                        break;

                    case EmailAlertQueue.Message.MessageState.QUEUE_FAILED:
                        l.ForeColor = Color.Red;
                        l.Font = new Font("Microsoft Sans Serif", 12, FontStyle.Bold, GraphicsUnit.Point, (byte)(0));
                        l.Text += " (email queue failed)";
                        break;

                    case EmailAlertQueue.Message.MessageState.SENDING:
                        l.ForeColor = Color.Black;
                        l.Font = new Font("Microsoft Sans Serif", 12, FontStyle.Regular, GraphicsUnit.Point, (byte)(0));
                        l.Text += " (sending email)";
                        break;

                    case EmailAlertQueue.Message.MessageState.SEND_FAILED:
                        l.ForeColor = Color.Red;
                        l.Font = new Font("Microsoft Sans Serif", 12, FontStyle.Bold, GraphicsUnit.Point, (byte)(0));
                        l.Text += " (email send failed";
                        if (message != null)
                            l.Text += " after " + message.Retries + " tries";
                        l.Text += ")";
                        break;

                    case EmailAlertQueue.Message.MessageState.SENT:
                        l.ForeColor = Color.Green;
                        l.Font = new Font("Microsoft Sans Serif", 12, FontStyle.Regular, GraphicsUnit.Point, (byte)(0));
                        l.Text += " (email sent";
                        if (message != null)
                            l.Text += " " + message.Sent;
                        l.Text += ")";
                        break;

                    // Any other state keeps the title, font and colour set above.
                    default:
                        break;
                }

                // Add label to the panel, at the correct location
                l.Location = new Point(0, _y);
                // Advancing by each label's height stacks the labels from top to bottom without
                // overlap.
                _y += l.Height;
                _window.alertPanel.Controls.Add(l);
            }
        }

        /// <summary>
        /// Layout is suspended so the panel arranges itself once, after all labels are added.
        /// apply_operator holds the log's lock, so other threads cannot add alerts during the copy.
        /// </summary>
        private void CopyToTextBox()
        {
            alertPanel.SuspendLayout();
            EmailAlertLog.apply_operator(new CopyAlertOperator(this));
            alertPanel.ResumeLayout();
        }

        /// <summary>
        /// Shutdown the email logging window.  Called at quit
        /// time.
        /// </summary>
        void Shutdown()
        {
            // Called through BranoRaExit at quit time. It closes the window and clears the
            // instance, and any exception is written to the console, not passed on.
            try
            {
                Close();
                lock (syncRoot)
                {
                    instance = null;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message + Environment.NewLine + e.StackTrace);
            }
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Disposes the designer's component container, which owns the tooltip, before disposing
        /// the base form.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing && components != null )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        private System.Windows.Forms.Panel alertPanel;
		private System.Windows.Forms.Button closeButton;
		private System.Windows.Forms.Label alertLabel;
		private System.Windows.Forms.ToolTip toolTip;
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Designer layout: the panel scrolls and stretches with the window, the close button stays
		/// at the bottom, and the tooltip stays up for 30 seconds.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.alertPanel = new System.Windows.Forms.Panel();
			this.alertLabel = new System.Windows.Forms.Label();
			this.closeButton = new System.Windows.Forms.Button();
			this.toolTip = new System.Windows.Forms.ToolTip(this.components);
			this.alertPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// alertPanel
			// 
			this.alertPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.alertPanel.AutoScroll = true;
			this.alertPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.alertPanel.Controls.Add(this.alertLabel);
			this.alertPanel.Location = new System.Drawing.Point(13, 13);
			this.alertPanel.Name = "alertPanel";
			this.alertPanel.Size = new System.Drawing.Size(704, 378);
			this.alertPanel.TabIndex = 0;
			// 
			// alertLabel
			// 
			this.alertLabel.AutoSize = true;
			this.alertLabel.BackColor = System.Drawing.Color.Blue;
			this.alertLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.alertLabel.ForeColor = System.Drawing.Color.Red;
			this.alertLabel.Location = new System.Drawing.Point(-2, 0);
			this.alertLabel.Name = "alertLabel";
			this.alertLabel.Size = new System.Drawing.Size(96, 20);
			this.alertLabel.TabIndex = 1;
			this.alertLabel.Text = "Alert Label";
			this.alertLabel.Visible = false;
			// 
			// closeButton
			// 
			this.closeButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.closeButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.closeButton.Location = new System.Drawing.Point(327, 397);
			this.closeButton.Name = "closeButton";
			this.closeButton.Size = new System.Drawing.Size(75, 28);
			this.closeButton.TabIndex = 1;
			this.closeButton.Text = "Close";
			this.closeButton.UseVisualStyleBackColor = true;
			this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
			// 
			// toolTip
			// 
			this.toolTip.AutoPopDelay = 30000;
			this.toolTip.InitialDelay = 500;
			this.toolTip.ReshowDelay = 100;
			this.toolTip.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Info;
			// 
			// EmailAlertHistoryWindow
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(729, 437);
			this.Controls.Add(this.closeButton);
			this.Controls.Add(this.alertPanel);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "EmailAlertHistoryWindow";
			this.ShowIcon = false;
			this.Text = "Email Alert History";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.EmailAlertHistoryWindow_FormClosing);
			this.alertPanel.ResumeLayout(false);
			this.alertPanel.PerformLayout();
			this.ResumeLayout(false);

        }
    }
}
