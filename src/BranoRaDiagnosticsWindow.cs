/*
 * Keeps one diagnostics form alive, hidden, on its own STA thread, and lets any thread log to it,
 * show it, hide it, save its text or close it. The first use of Instance starts that thread, which
 * builds the form and its handle and runs its message loop, while the caller waits up to five
 * seconds for Form_Load to pulse syncRoot. Each static entry point checks InvokeRequired and
 * reruns itself through Invoke, so controls are touched only on the form thread. Log lines also go
 * to a log file, and the text box keeps a bounded number of lines. When the user closes the form
 * it is only hidden; Exit closes it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Linq;

namespace BranoRa
{
    public class BranoRaDiagnosticsWindow : Form
    {
        /// <summary>
        /// Guards creation of the single instance and carries the Wait/Pulse handshake between the
        /// Instance getter and Form_Load.
        /// </summary>
        static readonly object syncRoot = new object();
        private static volatile Thread _window_thread;
        private static volatile BranoRaDiagnosticsWindow instance;
        private TextBox textBox;
        private Button closeButton;
	    private Button saveButton;
        private SaveFileDialog saveFileDialog1;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Private so that the only instance is the one StartThread creates; it also registers
        /// Shutdown so the form is closed when the program exits.
        /// </summary>
        private BranoRaDiagnosticsWindow()
        {
            BranoRaExit.AddCallback(new BranoRaExit.ShutdownCallbackDelegate(Shutdown));
            InitializeComponent();

            saveFileDialog1.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            Load += new EventHandler(Form_Load);
            FormClosing += new FormClosingEventHandler(BranoRaDiagnosticsWindow_FormClosing);
        }

        private void Shutdown()
        {
            try
            {
                Exit();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message + Environment.NewLine + e.StackTrace);
            }
        }

        /// <summary>
        /// Application.Run makes the form visible, so it is hidden again here, then the thread
        /// waiting in the Instance getter is woken.
        /// </summary>
        private void Form_Load(object sender, EventArgs e)
        {
            this.Visible = false;
            Opacity = 0;
            ShowInTaskbar = false;

            lock (syncRoot)
            {
                Monitor.Pulse(syncRoot);
            }
        }

        private static void StartThread()
        {
            lock (syncRoot)
            {
                // The Instance getter is inside Monitor.Wait, which has released syncRoot, so this
                // lock can be taken. The handle is made here, on the form's thread, before the form
                // is published, so that other threads invoke on it from the start.
                BranoRaDiagnosticsWindow window = new BranoRaDiagnosticsWindow();
                IntPtr handle = window.Handle;
                instance = window;
            }

            // Runs the message loop on this thread until the form is closed by Exit.
            Application.Run(instance);
        }

        /// <summary>
        /// Double-checked creation. If the form thread does not pulse within 5000 ms and the
        /// instance is still null, every caller that reaches this point gets an exception.
        /// </summary>
        private static BranoRaDiagnosticsWindow Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            _window_thread = new Thread(new System.Threading.ThreadStart(StartThread));
                            _window_thread.Name = "BranoRa Diagnostics Form Thread";
                            // WinForms controls and dialogs such as SaveFileDialog need a
                            // single-threaded apartment.
                            _window_thread.SetApartmentState(ApartmentState.STA);
                            _window_thread.Start();

                            Monitor.Wait(syncRoot, 5000);

                            if (instance == null)
                                throw new Exception("Unable to create diagnostics form.");
                        }
                    }
                }

                return instance;
            }
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            Visible = false;
        }

        public static void AppendAllText(string filename)
        {
            // The text box is read on the form's own thread, as Show, Hide and Exit run there.
            if (Instance.InvokeRequired)
            {
                debugDelegate caller = AppendAllText;
                Instance.Invoke(caller, filename);
                return;
            }

            lock (Instance)
            {
                System.IO.File.AppendAllText(filename, Instance.DebugText);
            }
        }

        /// <summary>
        /// Writes the window's own text first, then appends each device's debug text to the same
        /// file; any failure is shown in a message box and logged.
        /// </summary>
        private void saveButton_Click(object sender, EventArgs e)
        {
            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                String full_name = saveFileDialog1.FileName;

                try
                {
                    System.IO.File.WriteAllText(full_name, DebugText);

                    foreach (DeviceData device_data in DeviceDatabase.Instance.Devices)
                        device_data.AppendAllDebugText(full_name);

                    Debug.status("Saved BranoRa diagnostics to file " + full_name);
                }
                catch (Exception ex)
                {
                    String caption = "Save of diagnostics file " + full_name + "failed!";
                    String text = ex.Message;

                    MessageBox.Show(text, caption, MessageBoxButtons.OK);

                    Debug.status(caption);
                    Debug.log(text);
                }
            }
        }

        private static void debugNoInvoke(String text)
        {
            if (Instance.IsDisposed)
                return;

            lock (Instance)
            {
                try
                {
                    if (Instance.textBox.Lines.Count() >= Properties.Settings.Default.DiagnosticsLineHistory)
                    {
                        int start = Instance.textBox.Lines.Count() - Properties.Settings.Default.DiagnosticsLineHistory + 1;

                        String[] file_text = Instance.textBox.Lines;
                        String[] file_subset = new String[Properties.Settings.Default.DiagnosticsLineHistory - 1];

                        for (int ii = 0; ii < Properties.Settings.Default.DiagnosticsLineHistory - 1; ii++)
                            file_subset[ii] = file_text[start + ii];

                        Instance.textBox.Lines = file_subset;
                    }

                    LogTextBox.Append(Instance.textBox, DateTime.Now.ToString() + ": " + text + Environment.NewLine);
                }
                catch (Exception e)
                {
                    string error_string = e.Message + Environment.NewLine + e.StackTrace;
                    Console.Write(error_string);
                }
            }
        }

        public delegate void debugDelegate(String text);

        /// <summary>
        /// The log file gets every line, even after the form has been disposed; only the on-screen
        /// copy is skipped then.
        /// </summary>
        public static void debug(String text)
        {
            LogFile.Add("branora_diagnostics", DateTime.Now.ToString() + ": " + text + Environment.NewLine);

            if (Instance.IsDisposed)
                return;

            if (Instance.InvokeRequired)
            {
                debugDelegate caller = debugNoInvoke;
                Instance.Invoke(caller, text);
            }
            else
            {
                debugNoInvoke(text);
            }
        }

        /// <summary>
        /// Makes the hidden form visible, restores it if minimized and brings it to the front.
        /// </summary>
        public static void Show()
        {
            if (Instance.InvokeRequired)
            {
                SignalDelegate caller = Show;
                Instance.Invoke(caller);
            }
            else
            {
                lock (Instance)
                {
                    Instance.Visible = true;
                    Instance.Opacity = 100;
                    Instance.ShowInTaskbar = true;
                    Instance.Activate();

                    if (Instance.WindowState == FormWindowState.Minimized)
                        Instance.WindowState = FormWindowState.Normal;

                    Instance.BringToFront();
                }
            }
        }

        /// <summary>
        /// Hiding uses the same three settings that Form_Load applies at start.
        /// </summary>
        public static void Hide()
        {
            if (Instance.InvokeRequired)
            {
                SignalDelegate caller = Hide;
                Instance.Invoke(caller);
            }
            else
            {
                lock (Instance)
                {
                    Instance.Visible = false;
                    Instance.Opacity = 0;
                    Instance.ShowInTaskbar = false;
                }
            }
        }

        private delegate void SignalDelegate();

        /// <summary>
        /// The cancelling FormClosing handler is removed first; without that, Close would only hide
        /// the form and Application.Run would not return.
        /// </summary>
        public static void Exit()
        {
            if (Instance.InvokeRequired)
            {
                SignalDelegate caller = Exit;
                Instance.Invoke(caller);
            }
            else
            {
                lock (Instance)
                {
                    Instance.FormClosing -= new FormClosingEventHandler(Instance.BranoRaDiagnosticsWindow_FormClosing);
                    Instance.Close();
                }
            }
        }

        private String DebugText
        {
            get
            {
                return textBox.Text;
            }
        }

        /// <summary>
        /// Cancels every close request that still reaches this handler and hides the form instead,
        /// so the form and its thread stay available for later logging.
        /// </summary>
        private void BranoRaDiagnosticsWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            e.Cancel = true;
            closeButton_Click(sender, e);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.textBox = new System.Windows.Forms.TextBox();
            this.closeButton = new System.Windows.Forms.Button();
            this.saveButton = new System.Windows.Forms.Button();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.SuspendLayout();
            // 
            // textBox
            // 
            this.textBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.textBox.Location = new System.Drawing.Point(13, 13);
            this.textBox.Multiline = true;
            this.textBox.Name = "textBox";
            this.textBox.ReadOnly = true;
            this.textBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBox.Size = new System.Drawing.Size(724, 374);
            this.textBox.TabIndex = 0;
            // 
            // closeButton
            // 
            this.closeButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.closeButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.closeButton.Location = new System.Drawing.Point(396, 402);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new System.Drawing.Size(75, 28);
            this.closeButton.TabIndex = 7;
            this.closeButton.Text = "Close";
            this.closeButton.UseVisualStyleBackColor = true;
            this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
            // 
            // saveButton
            // 
            this.saveButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.saveButton.Location = new System.Drawing.Point(315, 402);
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new System.Drawing.Size(75, 28);
            this.saveButton.TabIndex = 8;
            this.saveButton.Text = "Save";
            this.saveButton.UseVisualStyleBackColor = true;
            this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
            // 
            // saveFileDialog1
            // 
            this.saveFileDialog1.Filter = "Text file (*.txt)|*.txt";
            this.saveFileDialog1.RestoreDirectory = true;
            // 
            // BranoRaDiagnosticsWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.closeButton;
            this.ClientSize = new System.Drawing.Size(749, 442);
            this.Controls.Add(this.saveButton);
            this.Controls.Add(this.closeButton);
            this.Controls.Add(this.textBox);
            this.Name = "BranoRaDiagnosticsWindow";
            // Set before the handle exists: changing it later recreates the handle, and under Mono
            // that leaves the window without one while other threads already Invoke on it.
            this.ShowInTaskbar = false;
            this.Text = "BranoRa Diagnostics";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
