using System;
using System.Drawing;
using System.Windows.Forms;
using ZedGraph;

namespace BranoRa
{
    /// <summary>
    /// The main window: a menu bar, the chart and a status line. Closing it shuts the program down.
    /// </summary>
    public class PlotWindow : Form
    {
        private ChartData chart;

        private MenuStrip menuStrip;
        private ToolStripMenuItem fileMenu;
        private ToolStripMenuItem exitMenuItem;
        private ToolStripMenuItem toolsMenu;
        private ToolStripMenuItem diagnosticsMenuItem;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel statusLabel;

        public PlotWindow(string[] args)
        {
            InitializeComponent();

            chart = new ChartData("BranoRa", 0, menuStrip.Height, ClientSize.Width,
                ClientSize.Height - menuStrip.Height - statusStrip.Height, true, LegendPos.Bottom, SystemColors.Control);
            chart.AddToControlCollection(Controls);

            Debug.SetHandles(this);
        }

        /// <summary>
        /// The chart the window shows.
        /// </summary>
        public ChartData Chart { get { return chart; } }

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
                BeginInvoke(new debugDelegate(debug), text);
                return;
            }
            statusLabel.Text = text;
        }

        private delegate void ShowMessageDelegate(Message message);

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
            if (chart != null)
                chart.SetSize(0, menuStrip.Height, ClientSize.Width,
                    Math.Max(0, ClientSize.Height - menuStrip.Height - statusStrip.Height));
        }

        private void PlotWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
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

        private void InitializeComponent()
        {
            this.menuStrip = new System.Windows.Forms.MenuStrip();
            this.fileMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.exitMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolsMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.diagnosticsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.statusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.menuStrip.SuspendLayout();
            this.statusStrip.SuspendLayout();
            this.SuspendLayout();
            //
            // menuStrip
            //
            this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.fileMenu, this.toolsMenu });
            this.menuStrip.Name = "menuStrip";
            this.menuStrip.Text = "menuStrip";
            //
            // fileMenu
            //
            this.fileMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { this.exitMenuItem });
            this.fileMenu.Name = "fileMenu";
            this.fileMenu.Text = "&File";
            this.exitMenuItem.Name = "exitMenuItem";
            this.exitMenuItem.Text = "E&xit";
            this.exitMenuItem.Click += new System.EventHandler(this.exitMenuItem_Click);
            //
            // toolsMenu
            //
            this.toolsMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { this.diagnosticsMenuItem });
            this.toolsMenu.Name = "toolsMenu";
            this.toolsMenu.Text = "&Tools";
            this.diagnosticsMenuItem.Name = "diagnosticsMenuItem";
            this.diagnosticsMenuItem.Text = "&Diagnostics";
            this.diagnosticsMenuItem.Click += new System.EventHandler(this.diagnosticsMenuItem_Click);
            //
            // statusStrip
            //
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.statusLabel });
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
