/*
 * Log handler that mails each written log document to a fixed list of addresses through an SMTP
 * server. The sender address is the given user at this machine's host name, and any [Host] token
 * in the subject or preamble is replaced with that name. An optional rate limiter can suspend
 * mailing, and Write sends one notice mail each time mailing switches between blocked and
 * unblocked.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Xml;

namespace SELREFEN.Util.Logging
{
    public class SMTPLogHandler : AbstractLogHandler
    {
        protected const string defaultSubject = "Host Logging Reported on [Host]";
        protected const string defaultPreamble = "";
        protected const int defaultMaxRetries = 2;

        /// <summary>
        /// Resolved once, when the type is first used, from a DNS lookup of localhost.
        /// </summary>
        private static string hostName = Dns.GetHostEntry("localhost").HostName;
        private List<string> mailingList;
        private string from;
        private string server;
        private int port;
        private string subject;
        private string preamble;
        private IMessageRateLimiter msgRateLimiter;
        private bool msgsAreNotBlocked;

        public SMTPLogHandler(List<string> mailingList, string user, string server, int port,
            string subject = defaultSubject,
            string preamble = defaultPreamble,
            IMessageRateLimiter msgRateLimiter = null)
        {
            // All four required arguments are checked up front, so a misconfigured handler fails
            // at construction rather than on the first log write.
            if (mailingList == null || mailingList.Count == 0)
                throw new ArgumentException("must have at least one email address", "mailingList");

            if (string.IsNullOrEmpty(user))
                throw new ArgumentNullException("user");

            if (string.IsNullOrEmpty(server))
                throw new ArgumentNullException("server");

            if (port <= 0)
                throw new ArgumentOutOfRangeException("port", "Must contain a proper socket port ");

            this.mailingList = mailingList;
            this.from = string.Format("{0}@{1}", user, hostName);
            this.server = server;
            this.port = port;
            this.Subject = subject;
            this.Preamble = preamble;
            this.msgRateLimiter = msgRateLimiter;
            this.msgsAreNotBlocked = true;
        }

        public string Subject
        {
            get
            {
                return subject;
            }
            set
            {
                // A null or empty subject falls back to the default, and the default's [Host]
                // token is replaced as well.
                subject = ReplaceTokens(!string.IsNullOrEmpty(value) ? value : defaultSubject);
            }
        }

        public string Preamble
        {
            get
            {
                return preamble;
            }

            set
            {
                preamble = ReplaceTokens(value != null ? value : defaultPreamble);
            }
        }

        public override void Write(XmlDocument doc)
        {
            if (msgRateLimiter != null)
            {
                bool msgsAreNotBlocked_new = msgRateLimiter.UpdateAndCheck();
                // The XOR is true only when the new state differs from the stored one. Example:
                // the stored state is true and UpdateAndCheck returns false, so the blocking
                // notice is mailed, the state becomes false, and this document is not sent.
                if (this.msgsAreNotBlocked ^ msgsAreNotBlocked_new)
                {
                    // there is a change in whether we're allowing message to be sent or not
                    // so send a special message to the log
                    SendBlockingOrUnblockingLogMsg(!msgsAreNotBlocked_new);
                    this.msgsAreNotBlocked = msgsAreNotBlocked_new;
                }
            }

            if (this.msgsAreNotBlocked)
            {
                SendMail(doc);
            }
        }

        private string ReplaceTokens(string s)
        {
            return s.Replace("[Host]", hostName);
        }

        protected virtual void SendBlockingOrUnblockingLogMsg(bool block)
        {
            // send a special message to the log
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement("info"));
            doc.DocumentElement.InnerText = block ? "Begining to block log messages due to the high frequency of incoming log messages" : "Ending block of log messages due to message frequency returning to lower levels";
            SendMail(doc);
        }

        protected virtual void SendMail(XmlDocument doc)
        {
            // A new client is created and disposed for every message; failures from Send are not
            // caught here and reach the caller of Write.
            using (SmtpClient client = new SmtpClient(server, port))
            {
                using (MailMessage msg = new MailMessage())
                {
                    mailingList.ForEach(addr => msg.To.Add(addr));
                    msg.From = new MailAddress(from);
                    msg.Subject = subject;
                    // The body is the preamble followed directly by the document's XML text.
                    msg.Body = preamble + doc.OuterXml;
                    client.Send(msg);
                }
            }
        }
    }
}
