/*
 * Builds its form in code and loads every control from EmailAlertSingleton. Apply writes all the
 * controls back when OK or Send Test is pressed; Cancel writes nothing itself. A small layout
 * helper stacks the controls top to bottom, so the order of the row calls is the order on screen.
 * Send Test only queues its message through EmailAlertQueue, so how it went shows up later in the
 * alert history, not in this dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BranoRa
{
    /// <summary>
    /// The e-mail alert settings of EmailAlertSingleton, each saved as it is set, and a test
    /// message sent through the alert queue.
    /// </summary>
    public class EmailAlertSettingsDialog : Form
    {
        private CheckBox alertsEnabled = new CheckBox { Text = "Send alarm e-mails", AutoSize = true };
        /// <summary>
        /// direct and useServer sit directly on the form, so as radio buttons they exclude each
        /// other.
        /// </summary>
        private RadioButton direct = new RadioButton { Text = "Deliver to the recipients' mail servers", AutoSize = true };
        private RadioButton useServer = new RadioButton { Text = "Send through an SMTP server:", AutoSize = true };
        private TextBox server = new TextBox();
        private NumericUpDown port = new NumericUpDown { Minimum = 0, Maximum = 65535 };
        private CheckBox defaultCredentials = new CheckBox { Text = "Use default credentials", AutoSize = true };
        private TextBox username = new TextBox();
        /// <summary>
        /// The password box is never filled from the settings; it only takes a new password.
        /// </summary>
        private TextBox password = new TextBox { UseSystemPasswordChar = true };
        private CheckBox ssl = new CheckBox { Text = "Use SSL", AutoSize = true };
        private TextBox replyTo = new TextBox();
        private TextBox subject = new TextBox();
        private TextBox body = new TextBox { Multiline = true, Height = 60, ScrollBars = ScrollBars.Vertical };
        private TextBox sendTo = new TextBox();

        public EmailAlertSettingsDialog()
        {
            EmailAlertSingleton settings = EmailAlertSingleton.Instance;
            alertsEnabled.Checked = settings.AlertsEnabled;
            useServer.Checked = settings.UseSmtpServer;
            direct.Checked = !settings.UseSmtpServer;
            server.Text = settings.SmtpServer;
            port.Value = settings.SmtpPort;
            defaultCredentials.Checked = settings.SmtpUseDefaultCredentials;
            username.Text = settings.SmtpUsername;
            ssl.Checked = settings.SmtpUseSSL;
            replyTo.Text = settings.ReplyToAddress;
            subject.Text = settings.Subject;
            body.Text = settings.Body;
            sendTo.Text = settings.SendTo;

            // Row layout: each row starts at y. A labelled control goes at x 145 beside a 130-wide
            // label, and an unlabelled one at x 12. Check boxes and radio buttons keep their
            // AutoSize width, while other controls are widened to 300. y then grows by the
            // control's height plus 8, so a 20-high text box at y 12 moves the next row to y 40.
            int y = 12;
            Action<string, Control> row = (label, control) =>
            {
                if (label != null)
                    Controls.Add(new Label { Text = label, Location = new Point(12, y + 3), Width = 130 });
                control.Location = new Point(label != null ? 145 : 12, y);
                if (!(control is CheckBox || control is RadioButton))
                    control.Width = 300;
                Controls.Add(control);
                y += control.Height + 8;
            };
            row(null, alertsEnabled);
            row("Send to:", sendTo);
            row("Reply-to address:", replyTo);
            row("Subject:", subject);
            row("Body:", body);
            row(null, direct);
            row(null, useServer);
            row("SMTP server:", server);
            row("SMTP port:", port);
            row(null, defaultCredentials);
            row("User name:", username);
            row("Password (blank keeps it):", password);
            row(null, ssl);

            Button test = new Button { Text = "Send Test", Location = new Point(12, y + 5), Width = 100 };
            Button ok = new Button { Text = "OK", Location = new Point(290, y + 5), DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "Cancel", Location = new Point(370, y + 5), DialogResult = DialogResult.Cancel };
            // Apply runs first so the test uses what is on screen. Those settings stay saved even
            // if the dialog is cancelled afterwards.
            test.Click += delegate
            {
                Apply();
                EmailAlertQueue.AddMessage("Test e-mail", "This is a test of the e-mail alerts of BranoRa Reader.");
                MessageBox.Show(this, alertsEnabled.Checked ? "The test message is queued; the e-mail alert history shows how it went." : "E-mail alerts are off.", "Send Test");
            };
            ok.Click += delegate { Apply(); };
            Controls.AddRange(new Control[] { test, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
            // The buttons sit 5 below the last row, and the client height leaves 40 below y for
            // them.
            ClientSize = new Size(460, y + 40);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            Text = "E-mail Alert Settings";
        }

        private void Apply()
        {
            EmailAlertSingleton settings = EmailAlertSingleton.Instance;
            settings.AlertsEnabled = alertsEnabled.Checked;
            settings.UseSmtpServer = useServer.Checked;
            settings.SmtpServer = server.Text.Trim();
            settings.SmtpPort = (int)port.Value;
            settings.SmtpUseDefaultCredentials = defaultCredentials.Checked;
            settings.SmtpUsername = username.Text.Trim();
            // A blank password keeps the stored one. A typed one is stored as the secure string
            // from StringEncrypt.ToSecureString.
            if (password.Text.Length > 0)
                settings.SmtpPassword = StringEncrypt.ToSecureString(password.Text);
            settings.SmtpUseSSL = ssl.Checked;
            settings.ReplyToAddress = replyTo.Text.Trim();
            // Subject and body are stored untrimmed, so leading or trailing spaces and blank lines
            // are kept.
            settings.Subject = subject.Text;
            settings.Body = body.Text;
            settings.SendTo = sendTo.Text.Trim();
        }
    }
}
