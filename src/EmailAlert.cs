/*
 * Sends alert emails either straight to each recipient's mail server or through one configured
 * SMTP relay, and keeps the settings for this in a per-user configuration file.
 * EmailAlertConfiguration holds the settings as configuration-element properties and
 * EmailAlertConfigurationSection wraps it for the file. EmailAlertSingleton loads one shared
 * instance and writes the file back whenever a setting is changed through it. Callers queue alerts
 * with EmailAlertQueue.AddMessage, and a single background thread drains the queue in order,
 * sending each body through EmailAlertSingleton.Send and requeueing failures up to a retry limit.
 * The queue's sync object guards its list and thread field, and a callback registered at exit
 * aborts the sending thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Security;
using System.Threading;

namespace BranoRa
{
    /// <summary>
    /// Implmentation of EmailAlertConfiguration that contains all the code used to actually send an email
    /// </summary>
    public class EmailAlert : EmailAlertConfiguration
    {
        /// <summary>
        /// Signature of the handler asked whether a certificate whose chain could not be verified
        /// should be accepted; returning true makes MyCertValidationCb add it to the current user's
        /// personal store and allow the connection.
        /// </summary>
        public delegate bool StoreX509CertificateExceptionDelegate(object sender, X509Certificate certificate, X509Chain chain);

        /// <summary>
        /// Property to allow encryption of the password field
        /// </summary>
        new public SecureString SmtpPassword
        {
            // Each read returns a new SecureString from DecryptString; the configuration element
            // holds only the EncryptString output, which is what gets saved to the file.
            get { return StringEncrypt.DecryptString(base._SmtpPassword); }
            set { base._SmtpPassword = StringEncrypt.EncryptString(value); }
        }

        /// <summary>
        /// Event handler that can be set to point to a static method that will store a new certificate in the store.
        /// If the event handler is not set (i.e. NULL) or the callback returns false, then the email can not be sent due to certificate storage.
        /// </summary>
        public event StoreX509CertificateExceptionDelegate StoreX509CertificateException;

        /// <summary>
        /// Validate SSL certificate
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="certificate"></param>
        /// <param name="chain"></param>
        /// <param name="sslPolicyErrors"></param>
        /// <returns></returns>
        private bool MyCertValidationCb(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Installed by Send for the relay connection's TLS handshake; each branch returns
            // whether the handshake may continue.
            if (sslPolicyErrors == SslPolicyErrors.None) return true;	// definitely a happy camper

            // Chain errors are handled before name mismatch, so a certificate with both flags set
            // is judged only by this branch and its name is never checked.
            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.RemoteCertificateChainErrors) {
                // can't verify some aspect of this certificate
                X509Store UserCertificateStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                // Opened read-write because an accepted certificate is added to this store below,
                // so the next handshake with the same certificate passes the Contains check
                // without asking the handler again.
                UserCertificateStore.Open(OpenFlags.ReadWrite);

                // is it stored in the personal certificate store already?  this application has support for storing bad certificates if they ask us too
                if (UserCertificateStore.Certificates.Contains(certificate)) return true;

                // is there a handler to detect this error and a method to store bad certificates?
                if (StoreX509CertificateException != null && StoreX509CertificateException(this, certificate, chain)) {
                    // yep, so add this certificate and tell the caller to carry on
                    UserCertificateStore.Add(new X509Certificate2(certificate));
                    // With several handlers attached, only the last handler's return value
                    // decides, as with any multicast delegate that returns a value.
                    return true;
                }

                // No handler, or the handler declined: the handshake is refused and the send
                // fails.
                return false;
            }

            // A name mismatch is accepted only when the configured SmtpServer falls in the
            // Intranet or MyComputer security zone; every other zone is refused.
            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.RemoteCertificateNameMismatch) {
                // the name of the certificate doesn't match the name of the SMTP server we send
                // through, the only connection this callback is set for
                Zone z = Zone.CreateFromUrl("smtp://" + SmtpServer);
                // The zone is worked out from SmtpServer through a built smtp URL, not from the
                // name inside the certificate.
                if (z.SecurityZone == System.Security.SecurityZone.Intranet || z.SecurityZone == System.Security.SecurityZone.MyComputer) return true;

                return false;
            }

            // The only remaining flag, no certificate presented, is refused.
            return false;           // not sure what that error could be
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public EmailAlert()
            : base()
        {
            // The base constructor wrote the raw empty string into _SmtpPassword; assigning
            // through SmtpPassword replaces it with encrypted text.
            SmtpPassword = StringEncrypt.ToSecureString("");
            StoreX509CertificateException = null;
        }

        /// <summary>
        /// Constructor that takes an instance of EmailAlertConfiguration to initialize all the fields from
        /// </summary>
        /// <param name="email_alert_configuration"></param>
        public EmailAlert(EmailAlertConfiguration email_alert_configuration)
            : base(email_alert_configuration)
        {
            // The copied _SmtpPassword is the source's encrypted text; it is decrypted and
            // assigned back through SmtpPassword, which encrypts it again before storing.
            SmtpPassword = StringEncrypt.DecryptString(_SmtpPassword);
        }

        /// <summary>
        /// Builds one email from the given message plus the configured Body and sends it to every
        /// SendTo address, collecting each failure's text and throwing them together at the end, so
        /// a caller sees a single exception for the whole send.
        /// </summary>
        public void Send(string message)
        {
            String all_errors = "";

            // Three line breaks separate the caller's message from the configured Body, which
            // always follows it.
            String body = message + Environment.NewLine + Environment.NewLine + Environment.NewLine + Body;
            // Without a relay each recipient is handled separately, so one bad address does not
            // stop delivery to the rest.
            if (!UseSmtpServer) {
                foreach (string to in EmailAlertConfiguration.getSendToList(SendTo)) {
                    // Try method 0 first
                    bool done = false;
                    try {
                        string domain = QiHe.CodeLib.Net.EmailSender.GetDomainName(to);
                        // Only a domain written in square brackets and at least three characters
                        // long, so something remains inside, is contacted directly on the
                        // EmailSender port after the brackets are stripped.
                        if (domain.Length > 2 && domain[0] == '[' && domain[domain.Length - 1] == ']') {
                            string domain_name = domain.Substring(1, domain.Length - 2);
                            System.Net.Mail.SmtpClient smtp = new System.Net.Mail.SmtpClient(domain_name, QiHe.CodeLib.Net.EmailSender.SmtpPort);
                            smtp.Send(ReplyToAddress, to, Subject, body);
                            smtp.Dispose();
                            done = true;
                        }
                    }
                    catch (ThreadAbortException) { throw; }
                    catch (Exception e) {
                        // done is set even on failure, so a direct attempt that threw is not
                        // followed by the lookup-based send below; the error is only recorded.
                        all_errors += "Unable to send email to " + to + ": " + e.ToString() + Environment.NewLine + e.StackTrace + Environment.NewLine;
                        done = true;
                    }

                    // If method 0 didn't work, or if it's not an IP address in brackets, then send through the recipient's mail server
                    if (!done && !QiHe.CodeLib.Net.EmailSender.Send(ReplyToAddress, to, Subject, body))
                        all_errors += "Send of email to address " + to + " failed." + Environment.NewLine;
                }
            }
            else {
                // This callback setting is process-wide through ServicePointManager, so it is
                // installed just before the relay send and cleared in the outer finally.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(MyCertValidationCb);
                try {
                    // coalesce all of the addresses together
                    string SendToAddresses = "";
                    // Entries from getSendToList are rejoined into one comma-separated string
                    // because MailMessage's string constructor takes several recipients only in
                    // that form; quoted display names containing commas survive because
                    // getSendToList kept their quotes.
                    foreach (String str in EmailAlertConfiguration.getSendToList(SendTo)) {
                        if (SendToAddresses.Length > 0) SendToAddresses += ", ";		// note: needs to be ", " so it recognizes the separation
                        SendToAddresses += str;
                    }

                    // A new client per send, so changes to server, port, SSL or credentials take
                    // effect on the next alert.
                    SmtpClient smtp = new SmtpClient(this.SmtpServer, this.SmtpPort);
                    smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                    smtp.UseDefaultCredentials = this.SmtpUseDefaultCredentials;
                    smtp.EnableSsl = this.SmtpUseSSL;
                    // Explicit credentials are attached only when default credentials are off and
                    // at least one of username or password is non-empty; otherwise the client
                    // keeps what UseDefaultCredentials set up.
                    if (!SmtpUseDefaultCredentials && (this.SmtpUsername.Length > 0 || this.SmtpPassword.Length > 0)) {
                        smtp.Credentials = new NetworkCredential(this.SmtpUsername, this.SmtpPassword);
                    }

                    MailMessage mailMessage = null; ;
                    try {
                        mailMessage = new MailMessage(ReplyToAddress, SendToAddresses, Subject, body);
                        smtp.Send(mailMessage);
                    }
                    catch (ThreadAbortException) { throw; }
                    catch (AuthenticationException e) {
                        // A certificate failure is reported with a fixed hint about the server
                        // certificate instead of the stack trace.
                        all_errors += "Unable to send email: " + e.ToString() + Environment.NewLine + "The SMTP server's certificate is invalid";
                    }
                    catch (Exception e) {
                        all_errors += "Unable to send email: " + e.ToString() + Environment.NewLine + e.StackTrace + Environment.NewLine;
                    }
                    finally {
                        // The message and client are disposed whether or not the send worked; an
                        // exception from disposing the client is swallowed so it cannot escape in
                        // place of the errors already collected.
                        if (mailMessage != null) mailMessage.Dispose();
                        try { smtp.Dispose(); }
                        catch { }
                    }
                }
                finally {
                    // Cleared even when building the client throws, so the callback does not stay
                    // installed after this send.
                    ServicePointManager.ServerCertificateValidationCallback = null;
                }
            }

            // Any recorded failure, from either mode, becomes one plain Exception listing them
            // all; EmailAlertQueue counts that as a failed attempt and later resends the whole
            // message to every recipient.
            if (all_errors.Length > 0) throw new Exception(all_errors);
        }
    }

    /// <summary>
    /// EmailAlertConfigurationSection class
    /// </summary>
    public class EmailAlertConfigurationSection : ConfigurationSection
    {
        /// <summary>
        /// Empty constructor
        /// </summary>
        public EmailAlertConfigurationSection()
            : base()
        {
        }

        /// <summary>
        /// EmailAlertConfiguration property
        /// </summary>
        [ConfigurationProperty("EmailAlertConfiguration")]
        public EmailAlertConfiguration EmailAlertConfiguration
        {
            // Read and written through the base indexer under the name EmailAlertConfiguration,
            // which is also the child element name inside the EmailAlert section.
            get { return (EmailAlertConfiguration)this["EmailAlertConfiguration"]; }
            set { this["EmailAlertConfiguration"] = value; }
        }
    }

    /// <summary>
    /// Configuration element for the email alerts
    /// </summary>
    public class EmailAlertConfiguration : ConfigurationElement
    {
        /// <summary>
        /// Empty constructor
        /// </summary>
        public EmailAlertConfiguration()
            : base()
        {
            // Defaults are alerts off, direct delivery, port 25, default credentials and no SSL;
            // every string starts empty so no getter returns null after construction.
            AlertsEnabled = false;
            SmtpServer = "";
            SmtpPort = 25;
            UseSmtpServer = false;
            SmtpUseDefaultCredentials = true;
            SmtpUsername = "";
            _SmtpPassword = "";
            SmtpUseSSL = false;
            ReplyToAddress = "";
            Subject = "";
            Body = "";
            SendTo = "";
        }

        /// <summary>
        /// Constructor to copy all values from the passed instance
        /// </summary>
        /// <param name="source"></param>
        public EmailAlertConfiguration(EmailAlertConfiguration source)
        {
            // Copies the raw stored password text instead of going through a password property, so
            // the encrypted form is carried over unchanged.
            AlertsEnabled = source.AlertsEnabled;
            SmtpServer = source.SmtpServer;
            SmtpPort = source.SmtpPort;
            UseSmtpServer = source.UseSmtpServer;
            SmtpUseDefaultCredentials = source.SmtpUseDefaultCredentials;
            SmtpUsername = source.SmtpUsername;
            _SmtpPassword = source._SmtpPassword;
            SmtpUseSSL = source.SmtpUseSSL;
            ReplyToAddress = source.ReplyToAddress;
            Subject = source.Subject;
            Body = source.Body;
            SendTo = source.SendTo;
        }

        /// <summary>
        /// Every setter in this class follows one pattern: the first assignment registers the
        /// property with the assigned value as its default, later ones write through the indexer;
        /// getters cast the indexer's value to the registered type.
        /// </summary>
        [ConfigurationProperty("AlertsEnabled", IsRequired = false)]
        public bool AlertsEnabled
        {
            // Checked by EmailAlertQueue.AddMessage; while false, alerts are discarded before they
            // are logged or queued.
            get { return (bool)this["AlertsEnabled"]; }
            set {
                if (!this.Properties.Contains("AlertsEnabled")) this.Properties.Add(new ConfigurationProperty("AlertsEnabled", typeof(bool), value)); else this["AlertsEnabled"] = value;
            }
        }

        /// <summary>
        /// Chooses in Send between the configured relay (true) and per-recipient direct delivery
        /// (false).
        /// </summary>
        [ConfigurationProperty("UseSmtpServer", IsRequired = false)]
        public bool UseSmtpServer
        {
            get { return (bool)this["UseSmtpServer"]; }
            set {
                if (!this.Properties.Contains("UseSmtpServer")) this.Properties.Add(new ConfigurationProperty("UseSmtpServer", typeof(bool), value)); else this["UseSmtpServer"] = value;
            }
        }

        /// <summary>
        /// Used by Send as the relay host and by MyCertValidationCb as the host for the zone check
        /// on name mismatches.
        /// </summary>
        [ConfigurationProperty("SmtpServer", IsRequired = false)]
        public string SmtpServer
        {
            get { return (string)this["SmtpServer"]; }
            set {
                if (!this.Properties.Contains("SmtpServer")) this.Properties.Add(new ConfigurationProperty("SmtpServer", typeof(string), value)); else this["SmtpServer"] = value;
            }
        }

        /// <summary>
        /// Relay port; stays 25 unless configured.
        /// </summary>
        [ConfigurationProperty("SmtpPort", IsRequired = false)]
        public int SmtpPort
        {
            get { return (int)this["SmtpPort"]; }
            set {
                if (!this.Properties.Contains("SmtpPort")) this.Properties.Add(new ConfigurationProperty("SmtpPort", typeof(int), value)); else this["SmtpPort"] = value;
            }
        }

        /// <summary>
        /// When true, Send attaches no explicit credentials even if a username or password is set.
        /// </summary>
        [ConfigurationProperty("SmtpUseDefaultCredentials", IsRequired = false)]
        public bool SmtpUseDefaultCredentials
        {
            get { return (bool)this["SmtpUseDefaultCredentials"]; }
            set {
                if (!this.Properties.Contains("SmtpUseDefaultCredentials")) this.Properties.Add(new ConfigurationProperty("SmtpUseDefaultCredentials", typeof(bool), value)); else this["SmtpUseDefaultCredentials"] = value;
            }
        }

        /// <summary>
        /// Passed to the relay, together with the password, only when default credentials are off.
        /// </summary>
        [ConfigurationProperty("SmtpUsername", IsRequired = false)]
        public string SmtpUsername
        {
            get { return (string)this["SmtpUsername"]; }
            set {
                if (!this.Properties.Contains("SmtpUsername")) this.Properties.Add(new ConfigurationProperty("SmtpUsername", typeof(string), value)); else this["SmtpUsername"] = value;
            }
        }

        /// <summary>
        /// Holds the encrypted password text that the SmtpPassword properties read and write;
        /// protected so outside callers go through an encrypting property.
        /// </summary>
        [ConfigurationProperty("_SmtpPassword", IsRequired = false)]
        protected string _SmtpPassword
        {
            get { return (string)this["_SmtpPassword"]; }
            set {
                if (!this.Properties.Contains("_SmtpPassword")) this.Properties.Add(new ConfigurationProperty("_SmtpPassword", typeof(string), value)); else this["_SmtpPassword"] = value;
            }
        }

        /// <summary>
        /// Sets SmtpClient.EnableSsl; the certificate checks in MyCertValidationCb only come into
        /// play when this is true.
        /// </summary>
        [ConfigurationProperty("SmtpUseSSL", IsRequired = false)]
        public bool SmtpUseSSL
        {
            get { return (bool)this["SmtpUseSSL"]; }
            set {
                if (!this.Properties.Contains("SmtpUseSSL")) this.Properties.Add(new ConfigurationProperty("SmtpUseSSL", typeof(bool), value)); else this["SmtpUseSSL"] = value;
            }
        }

        /// <summary>
        /// Used as the sender address in both delivery modes.
        /// </summary>
        [ConfigurationProperty("ReplyToAddress", IsRequired = true)]
        public string ReplyToAddress
        {
            get { return (string)this["ReplyToAddress"]; }
            set {
                if (!this.Properties.Contains("ReplyToAddress")) this.Properties.Add(new ConfigurationProperty("ReplyToAddress", typeof(string), value)); else this["ReplyToAddress"] = value;
            }
        }

        /// <summary>
        /// Same subject line in both delivery modes.
        /// </summary>
        [ConfigurationProperty("Subject", IsRequired = true)]
        public string Subject
        {
            get { return (string)this["Subject"]; }
            set {
                if (!this.Properties.Contains("Subject")) this.Properties.Add(new ConfigurationProperty("Subject", typeof(string), value)); else this["Subject"] = value;
            }
        }

        /// <summary>
        /// Appended after the caller's message in every email Send builds.
        /// </summary>
        [ConfigurationProperty("Body", IsRequired = true)]
        public string Body
        {
            get { return (string)this["Body"]; }
            set {
                if (!this.Properties.Contains("Body")) this.Properties.Add(new ConfigurationProperty("Body", typeof(string), value)); else this["Body"] = value;
            }
        }

        /// <summary>
        /// Comma-separated recipients, split by getSendToList before each send.
        /// </summary>
        [ConfigurationProperty("SendTo", IsRequired = true)]
        public string SendTo
        {
            get { return (string)this["SendTo"]; }
            set {
                if (!this.Properties.Contains("SendTo")) this.Properties.Add(new ConfigurationProperty("SendTo", typeof(string), value)); else this["SendTo"] = value;
            }
        }

        /// <summary>
        /// static method takes the SendTo field value from a configuration and breaks it up into a list of email addresses 
        /// that can be used in an email.  The SendTo field contains one or two or more email addresses, optionally in quotes,
        /// separated by commas.
        /// </summary>
        /// <param name="SendTo"></param>
        /// <returns></returns>
        public static List<string> getSendToList(string SendTo)
        {
            // Scans once, tracking whether it is inside double quotes, and splits at commas
            // outside quotes; quote and backslash characters stay in the returned text because
            // they only update state. For A, "B, C" D, , E the result is A, then "B, C" D, then E,
            // since the blank piece between doubled commas is dropped.
            List<String> SendToAddresses = new List<String>();
            int pos = 0;
            bool within_quote = false;
            bool within_backslash = false;
            string address;

            for (int i = 0; i < SendTo.Length; ++i) {
                char c = SendTo[i];

                // a backslash within a quote escapes the next quote character, track state
                if (c == '\\') {
                    // Outside quotes a backslash is ignored; inside quotes each one flips the
                    // flag, so a doubled backslash cancels itself and the next quote counts
                    // normally.
                    if (within_quote) within_backslash = !within_backslash;
                    continue;
                }

                // if it is quote character, track state
                if (c == '"') {
                    // An escaped quote only clears the escape flag and leaves quote state
                    // unchanged, so it does not end the quoted part.
                    if (within_backslash)
                        within_backslash = !within_backslash;
                    else
                        within_quote = !within_quote;
                    continue;
                }

                // look for end-of-address
                if (c == ',' && !within_quote) {
                    // if the active email address string is not empty, then add it to the list
                    address = SendTo.Substring(pos, i - pos).Trim();
                    if (address.Length > 0) SendToAddresses.Add(address);

                    // skip over the comma
                    pos = i + 1;
                    within_backslash = false;
                    continue;
                }
            }

            // handle last item which isn't ended by a comma
            address = SendTo.Substring(pos, SendTo.Length - pos).Trim();
            if (address.Length > 0) SendToAddresses.Add(address);

            // An empty or all-comma SendTo yields an empty list; in direct mode Send then has no
            // recipients and records no error.
            return SendToAddresses;
        }

    }

    /// <summary>
    /// Singleton object that contains a queue of email messages to be sent and manages a thread to actually send the messages.
    /// 
    /// Since this is a static singleton, the sending thread will run until the RADAR-Viewer is terminated, even if
    /// the user switches from the email alerts configuration to something else.  If there are messages to be 
    /// sent, the email alerts system will not actually be turned off.  The email alerts system depends on 
    /// a single thread to handle messages sent to it (since it's possible that multiple alerts will be generated
    /// in quick succession).
    /// </summary>
    public class EmailAlertQueue
    {
        /// <summary>
        /// One queued alert: the text to send, its progress through MessageState, how many retries
        /// it has had, and a timestamp set at creation.
        /// </summary>
        public class Message
        {
            /// <summary>
            /// SendMessages and Add move a message from INIT to QUEUED (or QUEUE_FAILED when the
            /// queue is full), then SENDING, then SENT, back to QUEUED for a retry, or SEND_FAILED
            /// after the last try; the download states are not set by this class.
            /// </summary>
            public enum MessageState
            {
                INIT = 0,
                DOWNLOAD_QUEUED = 1,
                DOWNLOADING = 2,
                QUEUED = 3,
                QUEUE_FAILED = 4,
                SENDING = 5,
                SENT = 6,
                SEND_FAILED = 7,
            }

            MessageState state;
            string summary;
            string body;
            int retries;
            /// <summary>
            /// Set to DateTime.Now at construction; afterwards only the public Sent setter changes
            /// it.
            /// </summary>
            DateTime sent;

            /// <summary>
            /// The EmailAlertQueue.Message object should not be created without specifying a body, so
            /// make the constructor protected so it cannot be created without specifying a body.
            /// </summary>
            protected Message() { state = MessageState.INIT; summary = ""; body = ""; retries = 0; sent = DateTime.Now; }

            /// <summary>
            /// For subclasses, which must use the protected constructor and fill in summary and
            /// body afterwards.
            /// </summary>
            protected void set_summary(string summary)
            {
                this.summary = summary;
            }
            protected void set_body(string body) 
            {
                this.body = body;
            }

            /// <summary>
            /// Constructor for a basic message
            /// </summary>
            /// <param name="summary"></param>
            /// <param name="body"></param>
            public Message(string summary, string body) 
            {
                state = MessageState.INIT;
                this.summary = summary;
                this.body = body;
                retries = 0;
                sent = DateTime.Now;
            }

            /// <summary>
            /// Stored and exposed, but only Body is passed to Send.
            /// </summary>
            public string Summary
            {
                get { return summary; }
            }

            public string Body
            {
                get { return body; }
            }

            /// <summary>
            /// Property used to communicate messages back in the event there's a lot of trouble
            /// </summary>
            public MessageState State
            {
                get { return state; }
                set { state = value; }
            }

            public DateTime Sent
            {
                get { return sent; }
                set { sent = value; }
            }

            /// <summary>
            /// Counts failed attempts; it is raised before every requeue, including when an abort
            /// puts the message back.
            /// </summary>
            public int Retries
            {
                get { return retries; }
                set { retries = value; }
            }
        }


        /// <summary>
        /// Guards messages and thread; the code here reads or changes either only inside
        /// lock(sync).
        /// </summary>
        private object sync;
        /// <summary>
        /// Non-null while a sending thread is running or starting; SendMessages clears it under the
        /// lock as it exits, which tells Add to start a new one.
        /// </summary>
        private System.Threading.Thread thread;
        /// <summary>
        /// FIFO of waiting messages: new ones and retries join at the end, and the sender takes
        /// from index 0.
        /// </summary>
        private List<Message> messages;




        /// <summary>
        /// Singleton pattern makework
        /// </summary>
        private static volatile EmailAlertQueue instance;

        /// <summary>
        /// Singleton pattern makework
        /// </summary>
        private static object syncRoot = new object();

        /// <summary>
        /// Private so the queue exists only through Instance; no thread starts until the first
        /// message is added.
        /// </summary>
        private EmailAlertQueue()
        { 
            sync = new object();
            messages = new List<Message>();
            thread = null;
        }

        /// <summary>
        /// Check whether instance has been initialized yet, otherwise Instance will initialize a new instance
        /// </summary>
        public static bool IsInitialized { get { return instance != null; } }

        /// <summary>
        /// Singleton accessor, using the modern Microsoft syntax
        /// </summary>
        public static EmailAlertQueue Instance
        {
            get
            {
                // Double-checked creation: the volatile field lets the unlocked test see a
                // finished instance, and the test inside the lock stops two threads both creating
                // one. The exit callback is registered once, at creation, so the sending thread is
                // aborted when the program ends.
                if (instance == null) {
                    lock (syncRoot) {
                        if (instance == null) {
                            instance = new EmailAlertQueue();
                            if (instance != null) BranoRaExit.AddCallback(AbortIgnoreErrors);
                        }
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Thread routine that sends the messages in the queue and then exits.  Messages could be added
        /// to the queue while this routine is exiting, in which case another thread will be created
        /// to send the new messages.
        /// </summary>
        private void SendMessages()
        {
            // Sends one message at a time in queue order; a failed message goes to the back,
            // behind anything queued meanwhile, and the loop ends only when the list is empty.
            while (true) {
                Message message;

                // get the next message to send, and be sure that another message can be added in case this one fails
                lock (sync) {
                    // Clearing thread inside the same lock that Add uses closes the gap in which a
                    // message added now would find thread still set and never be sent.
                    if (messages.Count == 0) {
                        thread = null;
                        return;		// thread will exit
                    }

                    message = messages[0];
                    messages.RemoveAt(0);
                }

                // message has now been removed from the queue, send it
                message.State = Message.MessageState.SENDING;
                try {
                    // Send blocks for the whole delivery and throws when any recipient fails, so
                    // one failing address makes the whole message count as failed.
                    EmailAlertSingleton.Send(message.Body);

                    // log that it was successful
                    message.State = Message.MessageState.SENT;
                }
                catch (ThreadAbortException exc) {
                    // An abort during sending puts the message back with QUEUED state, so it is
                    // not left marked SENDING.
                    lock (sync) {
                        message.Retries++;
                        message.State = Message.MessageState.QUEUED;
                        messages.Add(message);
                    }
                    Console.WriteLine(exc.Message);

                    // the program is closing, so don't try again
                    return;
                }
                catch (Exception exc) {
                    Debug.log("Failed to send email alert on attempt " + message.Retries.ToString() + ": " + exc.Message + Environment.NewLine + exc.StackTrace);

                    // With EmailAlertRetries at 2, attempts run with Retries 0, 1 and 2, and the
                    // third failure gives up, three sends in all; a limit of 0 means a single try.
                    if (message.Retries >= Properties.Settings.Default.EmailAlertRetries) {
                        message.State = Message.MessageState.SEND_FAILED;
                        Debug.log("Giving up");
                    }
                    else {
                        lock (sync) {
                            message.Retries++;
                            message.State = Message.MessageState.QUEUED;
                            messages.Add(message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Private method to add a message
        /// </summary>
        /// <param name="summary"></param>
        /// <param name="body"></param>
        private void Add(string summary, string body)
        {
            // The message goes to EmailAlertLog before queueing, so it is logged even when the
            // queue is full; it is the same object, so its later State changes are visible through
            // that reference.
            Message message = new Message(summary, body);
            EmailAlertLog.add(message);

            Add(message);
        }

        /// <summary>
        /// Private method to add an email message to the queue of things to do
        /// </summary>
        /// <param name="message"></param>
        private void Add(Message message)
        {
            Debug.status("Sending email alert.");
            lock (sync) {
                // The check runs before adding, so with a limit of 10 a message is still accepted
                // when 10 are waiting, giving 11; the next one is marked QUEUE_FAILED and dropped.
                if (messages.Count > Properties.Settings.Default.EmailAlertQueueLength) {
                    message.State = Message.MessageState.QUEUE_FAILED;
                    Debug.log("Cannot add another email alert, current message queue length exceeded " + Properties.Settings.Default.EmailAlertQueueLength + ".  Alert dropped!!!");
                    return;
                }

                message.State = Message.MessageState.QUEUED;
                messages.Add(message);

                // A thread is started only if none is running; a running one picks up the new
                // message because it rechecks the list under this lock before exiting.
                if (thread == null) {
                    thread = new Thread(new ThreadStart(SendMessages));
                    thread.Start();
                }
            }
        }

        /// <summary>
        /// Public method to add an email alert to the queue of things to do
        /// </summary>
        /// <param name="summary"></param>
        /// <param name="body"></param>
        public static void AddMessage(string summary, string body)
        {
            // Alerts are dropped silently while AlertsEnabled is off; reading
            // EmailAlertSingleton.Instance here also loads the configuration on first use.
            if (EmailAlertSingleton.Instance.AlertsEnabled) Instance.Add(summary, body);
        }

        /// <summary>
        /// Public method to add an email message to the queue of things to do
        /// </summary>
        /// <param name="message"></param>
        public static void AddMessage(Message message)
        {
            // Same gate for a prebuilt message, which goes straight to Add(Message) and so is not
            // handed to EmailAlertLog.
            if (EmailAlertSingleton.Instance.AlertsEnabled) Instance.Add(message);
        }

        /// <summary>
        /// Immediately terminate the sending thread
        /// </summary>
        public static void Abort()
        {
            // The queue is emptied first so no pending alert goes out later; the thread is then
            // aborted and awaited for at most 3000 ms, all while holding sync. Going through
            // Instance creates the queue if it did not exist yet.
            lock (Instance.sync) {
                // clear out the queue
                Instance.messages.Clear();

                // if there is an active thread, terminate it
                if (Instance.thread != null) {
                    Instance.thread.Abort();
                    Instance.thread.Join(3000);
                    Instance.thread = null;
                }
            }
        }

        /// <summary>
        /// Terminate the queue thread, ignoring any exceptions
        /// </summary>
        public static void AbortIgnoreErrors()
        {
            // The exit callback registered by Instance; any failure is written to the console
            // instead of stopping shutdown.
            try { Abort(); }
            catch (Exception exc) { Console.Write(exc.Message + Environment.NewLine + exc.StackTrace); }
        }
    }

    /// <summary>
    /// Singleton object that contains all the EmailAlert information from the configuration file
    /// </summary>
    public class EmailAlertSingleton : EmailAlert
    {
        /// <summary>
        /// Singleton pattern makework
        /// </summary>
        private static volatile EmailAlertSingleton instance;
        /// <summary>
        /// Set only while the default constructor assigns the password, so that assignment does not
        /// write the file before the singleton exists.
        /// </summary>
        private bool no_save;

        /// <summary>
        /// Singleton pattern makework
        /// </summary>
        private static object syncRoot = new object();

        /// <summary>
        /// save when these properties are changed
        /// </summary>
        public new bool AlertsEnabled { 
            // These new properties hide the base ones, so saving happens only when a setting is
            // changed through an EmailAlertSingleton reference; a change through an EmailAlert or
            // EmailAlertConfiguration reference, as inside Send, updates memory without writing
            // the file. Each set rewrites the whole configuration file.
            get { return base.AlertsEnabled; } 
            set { base.AlertsEnabled = value; SaveConfiguration(); } 
        }
        public new bool UseSmtpServer { 
            get { return base.UseSmtpServer; }
            set { base.UseSmtpServer = value; SaveConfiguration(); }
        }
        public new string SmtpServer { 
            get { return base.SmtpServer; } 
            set { base.SmtpServer = value; SaveConfiguration(); }
        }
        public new int SmtpPort { 
            get { return base.SmtpPort; } 
            set { base.SmtpPort = value; SaveConfiguration(); }
        }
        public new bool SmtpUseDefaultCredentials { 
            get { return base.SmtpUseDefaultCredentials; } 
            set { base.SmtpUseDefaultCredentials = value; SaveConfiguration(); }
        }
        public new string SmtpUsername { 
            get { return base.SmtpUsername; } 
            set { base.SmtpUsername = value; SaveConfiguration(); }
        }

        /// <summary>
        /// Property to allow encryption of the password field
        /// </summary>
        new public SecureString SmtpPassword
        {
            // Same encryption as EmailAlert.SmtpPassword, but the setter goes through the private
            // _SmtpPassword below, so a new password is also saved to the file.
            get { return StringEncrypt.DecryptString(_SmtpPassword); }
            set { _SmtpPassword = StringEncrypt.EncryptString(value); }
        }

        /// <summary>
        /// Adds the save to the base stored-text setter; only SmtpPassword in this class reaches
        /// it.
        /// </summary>
        private new string _SmtpPassword { 
            get { return base._SmtpPassword; } 
            set { base._SmtpPassword = value; SaveConfiguration(); }
        }
        public new bool SmtpUseSSL { 
            get { return base.SmtpUseSSL; } 
            set { base.SmtpUseSSL = value; SaveConfiguration(); }
        }
        public new string ReplyToAddress {
             get { return base.ReplyToAddress; }
             set { base.ReplyToAddress = value; SaveConfiguration(); }
        }
        public new string Subject {
            get { return base.Subject; }
            set { base.Subject = value; SaveConfiguration(); }
        }
        public new string Body {
            get { return base.Body; }
            set { base.Body = value; SaveConfiguration(); }
        }
        public new string SendTo {
            get { return base.SendTo; }
            set { base.SendTo = value; SaveConfiguration(); }
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        private EmailAlertSingleton() : base()
        {
            // The base constructors set defaults through base properties and never save; this
            // password assignment would save through _SmtpPassword, hence the flag around it.
            no_save = true;
            SmtpPassword = StringEncrypt.ToSecureString("");
            no_save = false;
        }

        /// <summary>
        /// Constructor that takes an instance of EmailAlertConfiguration to initialize all the fields from
        /// </summary>
        /// <param name="email_alert_configuration"></param>
        private EmailAlertSingleton(EmailAlertConfiguration email_alert_configuration) : base(email_alert_configuration) {}


        /// <summary>
        /// Check whether instance has been initialized yet, otherwise Instance will initialize a new instance
        /// </summary>
        public static bool IsInitialized { get { return instance != null; } }

        /// <summary>
        /// Singleton accessor, using the modern Microsoft syntax
        /// </summary>
        public static EmailAlertSingleton Instance
        {
            get
            {
                // Loading runs under syncRoot only while instance is null; if loading fails,
                // instance stays null, null is returned, and the next access tries again.
                if (instance == null) lock (syncRoot) { if (instance == null) GetConfiguration(); }
                return instance;
            }
        }

        /// <summary>
        /// Static accessor to send to the current static instance
        /// </summary>
        /// <param name="message"></param>
        public static void Send(string message)
        {
            ((EmailAlert)Instance).Send(message);
        }

        /// <summary>
        /// make a backup of the configuration file
        /// </summary>
        /// <returns></returns>
        public static string BackupConfiguration()
        {
            // Returns the backup file name, or null when no copy was made.
            return BackupRoamingConfiguration();
        }

        /// <summary>
        /// Loads the email alert configuration section
        /// </summary>
        public static void GetConfiguration()
        {
            // Replaces instance with one freshly loaded from the per-user alert file.
            GetRoamingConfiguration();
        }

        /// <summary>
        /// Save our modified configuration
        /// </summary>
        public void SaveConfiguration()
        {
            // Writes the current singleton's settings to the file, skipped while no_save is set.
            if (!no_save) SaveRoamingConfiguration();
        }

        /// <summary>
        /// Copy the email alert configuration file to an unused backup filename, returns null on failure
        /// </summary>
        /// <returns></returns>
        private static string BackupRoamingConfiguration()
        {
            // get the Active setup Configuration File
            string fn = GetRoamingConfigFilename();
            // Tries name.bak first, then name0.bak up to name99.bak: for user_alert.config these
            // are user_alert.config.bak, user_alert.config0.bak and so on. If all those names
            // exist, or any check or the copy throws, null is returned.
            string bak_fn = fn + ".bak";

            // verify the file doesn't already exist
            try {
                if (File.Exists(bak_fn)) {
                    for (int i = 0; i < 100; ++i) {
                        bak_fn = fn + i.ToString() + ".bak";
                        if (!File.Exists(bak_fn)) break;
                    }
                }
                if (!File.Exists(bak_fn)) File.Copy(fn, bak_fn);
                else return null;
            }
            catch {
                return null;
            }

            return bak_fn;
        }

        /// <summary>
        /// Per-user email alert configuration filename
        /// </summary>
        private static string GetRoamingConfigFilename()
        {
            // Starts from the roaming-and-local user configuration path ConfigurationManager
            // reports for this executable and inserts _alert before the extension, so user.config
            // becomes user_alert.config; a name without an extension just gets _alert appended.
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            string fn = config.FilePath;

            if (Path.HasExtension(fn)) {
                string tmp = Path.GetExtension(fn);
                fn = fn.Substring(0, fn.Length - tmp.Length) + "_alert" + tmp;
            }
            else
                fn += "_alert";

            return fn;
        }

        /// <summary>
        /// returns the configuration filename of the most recent previous version, or null if there is none
        /// </summary>
        /// <param name="fn"></param>
        private static string GetPreviousRoamingConfigFilename(string fn, out Version thisVersion, out Version prevVersion)
        {
            // chop off our filename, giving us directory, and then get the version number from there
            string configDir = Directory.GetParent(fn).FullName;
            // The parent folder name must parse as a Version; otherwise the constructor throws and
            // the caller's try handles it.
            thisVersion = new Version(Directory.GetParent(fn).Name);

            // get the previous version, if one exists
            prevVersion = null;
            string prevName = null;
            foreach (var di in Directory.GetParent(configDir).GetDirectories()) {
                if (di.FullName == configDir) continue;

                Version dirVersion;
                try { dirVersion = new Version(di.Name); }
                catch { continue; }

                if (dirVersion >= thisVersion) continue;

                if (prevVersion == null || prevVersion < dirVersion) {
                    prevVersion = dirVersion;
                    prevName = di.FullName;
                }
            }

            // null when no older version folder exists, so the caller creates a default section
            // instead.
            if (prevName == null) return null;

            // prevName is already a full path, and Path.Combine returns a rooted second argument
            // as is, so the result is that folder plus this file's name.
            return Path.Combine(Path.Combine(Directory.GetParent(configDir).FullName, prevName), Path.GetFileName(fn));
        }

        /// <summary>
        /// Call this static instance to actually read the configuration file
        /// </summary>
        private static void GetRoamingConfiguration()
        {
            // Monitor locks are reentrant, so taking syncRoot here works when Instance already
            // holds it; if loading fails below, instance stays null.
            lock (syncRoot) { instance = null; }

            // Config section is BranoRa.EmailAlertConfigurationSection
            string section = "EmailAlert";

            EmailAlertConfigurationSection config_section = null;
            string fn = GetRoamingConfigFilename();
            // Lets an older version's file be copied in at most once, so the loop ends even when
            // the copied file has no section either.
            bool copied = false;

            try {
                // Runs once normally, and a second time only after an older version's file was
                // copied over fn.
                while (fn != null) {
                    ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
                    fileMap.ExeConfigFilename = fn;
                    // Opens fn as a standalone configuration file, which need not exist yet.
                    Configuration config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
                    Debug.log("Configuration file is: " + config.FilePath);

                    // Get the configuration section for this source.
                    // I'm guessing that the section.Type property is not used to find the object type when
                    // loading a configuration section, but to write out the type when saving a configuration object.
                    config_section = (EmailAlertConfigurationSection)config.GetSection(section);

                    // If there's an object that knows how to read this configuration section, it'll be created now
                    // at this point.  It'll look at whatever type was specified in the XML as the handler for the section.

                    config.Save(ConfigurationSaveMode.Modified);
                    // Makes the configuration system reread the section from disk on its next
                    // request instead of using a cached copy.
                    ConfigurationManager.RefreshSection(section);

                    // No EmailAlert section in this file: try bringing in the newest older
                    // version's file, else create a default section.
                    if (config_section == null) {
                        // check for a previous version
                        try {
                            Version thisVersion, prevVersion;
                            string prevFn = GetPreviousRoamingConfigFilename(fn, out thisVersion, out prevVersion);
                            if (prevFn != null && !copied) {
                                string dir = Path.GetDirectoryName(fn);
                                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                                // Replaces the file that the save above may have created, once.
                                File.Copy(prevFn, fn, true);
                                copied = true;
                                // Only when the previous version is 1.0 with zero revision parts
                                // (Build is not checked) is the fully qualified section type in
                                // the copied file rewritten to the short type-and-assembly name
                                // that new sections use.
                                if (prevVersion.Major == 1 && prevVersion.MajorRevision == 0 && prevVersion.Minor == 0 && prevVersion.MinorRevision == 0)
                                    ConfigUpdate.ReplaceInFile(fn, "BranoRa.EmailAlertConfigurationSection, BranoRa_Reader, Version=2022.11.8.1, Culture=neutral, PublicKeyToken=cb0e10b7555c4b75", "BranoRa.EmailAlertConfigurationSection, BranoRa_Reader");
                                // Restarts the loop so the copied file is read.
                                continue;
                            }
                        }
                        catch (Exception exc) {
                            Debug.log("Unable to open backup config file.  Exception: " + exc.Message);
                            Debug.log(exc.StackTrace);
                            // A failed migration falls through to creating a default section.
                            config_section = null;
                        }

                        if (config_section == null) {
                            config_section = new EmailAlertConfigurationSection();
                            // MachineToLocalUser lets the section be defined in a per-user file;
                            // the type string is what gets written into the file's section
                            // declaration.
                            config_section.SectionInformation.AllowExeDefinition = ConfigurationAllowExeDefinition.MachineToLocalUser;
                            config_section.SectionInformation.AllowOverride = true;
                            config_section.SectionInformation.Type = "BranoRa.EmailAlertConfigurationSection, BranoRa_Reader";
                            config.Sections.Add(section, config_section);

                            config.Save(ConfigurationSaveMode.Modified);
                            ConfigurationManager.RefreshSection(section);
                        }
                    }

                    // The singleton copies the section's element through the copy constructors,
                    // which set base properties and therefore save nothing; later edits change
                    // only this copy until SaveRoamingConfiguration writes them back.
                    lock (syncRoot) { instance = new EmailAlertSingleton(config_section.EmailAlertConfiguration); }

                    break;
                }
            }
            catch (ConfigurationErrorsException e1) {
                // Any failure is only logged and leaves instance null.
                Debug.status("Unable to read email alert config file");
                Debug.log("Exception error: " + e1.Message);
                Debug.log(e1.StackTrace);
            }
            catch (Exception e2) {
                Debug.status("Unable to read email alert config file");
                Debug.log("Exception error: " + e2.Message);
                Debug.log(e2.StackTrace);
            }
        }

        /// <summary>
        /// Call this static instance to actually save the configuration file
        /// </summary>
        private void SaveRoamingConfiguration()
        {
            // Config section is BranoRa.EmailAlertConfigurationSection
            string section = "EmailAlert";

            EmailAlertConfigurationSection config_section = null;

            try {
                ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
                fileMap.ExeConfigFilename = GetRoamingConfigFilename();
                // Reopens the file on each save so changes are written into its current contents.
                Configuration config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

                try {
                    config_section = (EmailAlertConfigurationSection)config.GetSection(section);
                }
                catch {
                    // A file whose section cannot be read is deleted and reopened empty, so the
                    // save below starts a new file and the unreadable contents are lost.
                    File.Delete(fileMap.ExeConfigFilename);
                    config_section = null;
                    config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
                }

                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection(section);

                if (config_section == null) {
                    config_section = new EmailAlertConfigurationSection();
                    config_section.SectionInformation.AllowExeDefinition = ConfigurationAllowExeDefinition.MachineToLocalUser;
                    config_section.SectionInformation.AllowOverride = true;
                    config_section.SectionInformation.Type = "BranoRa.EmailAlertConfigurationSection, BranoRa_Reader";
                    // The section gets a fresh copy of the static instance, including its
                    // encrypted password text, whichever object called SaveConfiguration.
                    config_section.EmailAlertConfiguration = new EmailAlertConfiguration(instance);
                    config.Sections.Add(section, config_section);
                }
                else {
                    config_section.EmailAlertConfiguration = new EmailAlertConfiguration(instance);
                }

                // Modified mode writes back only what changed.
                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection(section);
                Debug.log("Configuration file is: " + config.FilePath);
            }
            catch (ConfigurationErrorsException e1) {
                // Save failures are only logged; the in-memory settings keep the new value.
                Debug.status("Unable to save email alert config file");
                Debug.log("Exception error: " + e1.Message);
                Debug.log(e1.StackTrace);
            }
            catch (Exception e2) {
                Debug.status("Unable to save email alert config file");
                Debug.log("Exception error: " + e2.Message);
                Debug.log(e2.StackTrace);
            }
        }
    }
}
