/*
 * Holds the settings of an e-mail log handler; Make turns them into the runtime SMTP handler of
 * the Logging namespace, and the base Make then copies the log level and the failure flag onto it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SELREFEN.Util.Logging;

namespace SELREFEN.Util.Configuration.Logging
{
    [Description("Sends log entries by e-mail.")]
    public class SMTPLogHandler : LogHandler
    {
        [Description("The addresses the entries are sent to.")]
        public List<EmailAddress> MailingList { get; set; }

        [Description("The sender's user name; the sender is user@host.")]
        public string User { get; set; }

        [Description("The SMTP server.")]
        public string Server { get; set; }

        [Description("The SMTP port (Default: 25).")]
        public int Port { get; set; }

        [Description("The subject; [Host] is replaced by the host name.")]
        public string Subject { get; set; }

        [Description("Text put before each entry.")]
        public string Preamble { get; set; }

        [Description("Limits the rate of mails.")]
        public MessageRateLimiter RateLimiter { get; set; }

        public SMTPLogHandler()
        {
            MailingList = new List<EmailAddress>();
            // An instance whose port is never set keeps 25.
            Port = 25;
        }

        public override Log.IHandler Make()
        {
            // Only the address strings reach the runtime handler; a missing RateLimiter passes
            // null, so no limiter is used.
            return Make(new SELREFEN.Util.Logging.SMTPLogHandler(
                MailingList.Select(a => a.Address).ToList(), User, Server, Port, Subject, Preamble,
                RateLimiter != null ? RateLimiter.Make() : null));
        }
    }
}
