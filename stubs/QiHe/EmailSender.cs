// Stand-in for the outside QiHe.CodeLib.Net.EmailSender library, which no package registry serves:
// it delivers a message straight to the recipient's mail server, handing the SMTP work on to the
// framework's SmtpClient. The mail server is the recipient's domain itself (what SMTP does for a
// domain with no MX record); there is no MX lookup.
using System;
using System.Net.Mail;

namespace QiHe.CodeLib.Net
{
    public static class EmailSender
    {
        /// <summary>
        /// The port mail servers are reached on.
        /// </summary>
        public static int SmtpPort = 25;

        /// <summary>
        /// The part of an address after its last '@', e.g. "example.com" or "[127.0.0.1]".
        /// </summary>
        public static string GetDomainName(string address)
        {
            int at = address.LastIndexOf('@');
            if (at < 0)
                throw new FormatException("Not an e-mail address: " + address);
            return address.Substring(at + 1).Trim().TrimEnd('>');
        }

        /// <summary>
        /// Returns false when the message could not be delivered.
        /// </summary>
        public static bool Send(string from, string to, string subject, string body)
        {
            try
            {
                using (SmtpClient smtp = new SmtpClient(GetDomainName(to), SmtpPort))
                    smtp.Send(from, to, subject, body);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
