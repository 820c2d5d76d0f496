/*
 * Tests alarm e-mail through the program's EmailAlertSingleton settings and EmailAlertQueue, with
 * a netDumbster SimpleSmtpServer on loopback receiving the mail. UseServer points the settings at
 * that server and turns alerts on. Each test turns alerts off again in finally so that later tests
 * start quiet. The reload test reads the saved settings back through ReloadProbe in a fresh
 * AppDomain.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using LoggerStandIn;
using netDumbster.smtp;
using Xunit;

namespace BranoRa.Tests
{
    /// <summary>
    /// Alarm e-mails and their settings (jobs 14 and 15), against an SMTP test server on loopback.
    /// </summary>
    public class EmailAlertTests
    {
        /// <summary>
        /// Deriving from MarshalByRefObject lets TestProgram.InFreshDomain call this object across
        /// the domain boundary, so Instance there is loaded from the saved settings rather than
        /// taken from this domain's copy. The password is copied into a BSTR so it can be read as
        /// text, and ZeroFreeBSTR clears and frees that copy in finally, even if the read throws.
        /// </summary>
        public class ReloadProbe : MarshalByRefObject
        {
            public string[] Settings()
            {
                EmailAlertSingleton settings = EmailAlertSingleton.Instance;
                IntPtr ptr = Marshal.SecureStringToBSTR(settings.SmtpPassword);
                try
                {
                    return new[] { settings.SmtpServer, settings.SendTo, Marshal.PtrToStringBSTR(ptr) };
                }
                finally
                {
                    Marshal.ZeroFreeBSTR(ptr);
                }
            }
        }

        static void UseServer(SimpleSmtpServer smtp, string send_to)
        {
            EmailAlertSingleton settings = EmailAlertSingleton.Instance;
            settings.UseSmtpServer = true;
            settings.SmtpServer = "127.0.0.1";
            settings.SmtpPort = smtp.Configuration.Port;
            settings.ReplyToAddress = "branora@localhost";
            settings.SendTo = send_to;
            settings.AlertsEnabled = true;
        }

        [Fact]
        public void LoggerAlarmSendsOneEmailThroughTheProgramsThreadAndQueues()
        {
            Logger logger;
            TestProgram.LinkedLogger(out logger);
            using (SimpleSmtpServer smtp = SimpleSmtpServer.Start())
            {
                UseServer(smtp, "operator@localhost");
                try
                {
                    // 20 is below the limit of 24 that the mail body reports, so no mail is
                    // expected over two polls.
                    lock (logger.Sync) logger.Ports[1].Channels[0].Current = 20;
                    System.Threading.Thread.Sleep(12000);     // the alert thread polls every 5 s
                    Assert.Equal(0, smtp.ReceivedEmailCount);

                    lock (logger.Sync) logger.Ports[1].Channels[0].Current = 29.5;
                    // 29.5 is above 24. After the first mail arrives, the next 12 s sleep checks
                    // that no second mail follows for the same alarm.
                    Assert.True(TestProgram.WaitFor(() => smtp.ReceivedEmailCount > 0, 90));
                    System.Threading.Thread.Sleep(12000);
                    Assert.Equal(1, smtp.ReceivedEmailCount);
                    string body = smtp.ReceivedEmail[0].MessageParts[0].BodyData;
                    Assert.Contains("\"Test Logger\"", body);
                    Assert.Contains("sensor 2", body);
                    Assert.Contains("> 24", body);
                    Assert.Equal("operator@localhost", smtp.ReceivedEmail[0].ToAddresses[0].ToString());
                }
                finally
                {
                    EmailAlertSingleton.Instance.AlertsEnabled = false;
                    // Puts the reading back below the limit so that the alarm ends for later
                    // tests.
                    lock (logger.Sync) logger.Ports[1].Channels[0].Current = 21.5;
                }
            }
        }

        [Fact]
        public void DirectDeliveryReachesTheRecipientsServerAndAFailedSendIsRetried()
        {
            using (SimpleSmtpServer smtp = SimpleSmtpServer.Start())
            {
                UseServer(smtp, "a@localhost, b@localhost");
                EmailAlertSingleton.Instance.UseSmtpServer = false;
                // With UseSmtpServer off, the message goes straight to each recipient's mail
                // server. EmailSender's port points at the test server, so the two addresses
                // arrive there as two mails.
                QiHe.CodeLib.Net.EmailSender.SmtpPort = smtp.Configuration.Port;
                try
                {
                    EmailAlertQueue.Message sent = new EmailAlertQueue.Message("Direct", "Straight to the mail servers");
                    EmailAlertQueue.AddMessage(sent);
                    Assert.True(TestProgram.WaitFor(() => sent.State == EmailAlertQueue.Message.MessageState.SENT, 30));
                    Assert.Equal(2, smtp.ReceivedEmailCount);

                    // Nothing listens on the mail servers' port now: every try fails, then it gives up.
                    QiHe.CodeLib.Net.EmailSender.SmtpPort = 1;
                    EmailAlertQueue.Message failed = new EmailAlertQueue.Message("Failing", "Nobody listens");
                    EmailAlertQueue.AddMessage(failed);
                    Assert.True(TestProgram.WaitFor(() => failed.State == EmailAlertQueue.Message.MessageState.SEND_FAILED, 60));
                    // SEND_FAILED is expected only after the configured number of retries has been
                    // used.
                    Assert.Equal(Properties.Settings.Default.EmailAlertRetries, failed.Retries);

                    // With alerts off nothing is queued.
                    EmailAlertSingleton.Instance.AlertsEnabled = false;
                    EmailAlertQueue.Message off = new EmailAlertQueue.Message("Off", "Alerts are off");
                    EmailAlertQueue.AddMessage(off);
                    // The only check is that the message was not queued.
                    Assert.NotEqual(EmailAlertQueue.Message.MessageState.QUEUED, off.State);
                }
                finally
                {
                    EmailAlertSingleton.Instance.AlertsEnabled = false;
                    // Port 25 is put back for any later use of EmailSender.
                    QiHe.CodeLib.Net.EmailSender.SmtpPort = 25;
                }
            }
        }

        [Fact]
        public void SettingsSurviveAReloadWithThePasswordUnreadableInTheFile()
        {
            EmailAlertSingleton.Instance.SmtpServer = "mail.example.com";
            EmailAlertSingleton.Instance.SendTo = "ops@example.com";
            // The password is set as a SecureString; the file check below requires that the
            // password does not appear as plain text in the file.
            EmailAlertSingleton.Instance.SmtpPassword = StringEncrypt.ToSecureString("s3cret-Pa55");

            string[] reloaded = TestProgram.InFreshDomain<ReloadProbe, string[]>(p => p.Settings());
            Assert.Equal(new[] { "mail.example.com", "ops@example.com", "s3cret-Pa55" }, reloaded);
            // The alert settings file lives in the LogFile directory.
            string file = Path.Combine(LogFile.GetDirectory(), "user_alert.config");
            Assert.DoesNotContain("s3cret-Pa55", File.ReadAllText(file));
        }
    }
}
