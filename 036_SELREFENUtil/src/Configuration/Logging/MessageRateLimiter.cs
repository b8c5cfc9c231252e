/*
 * Holds XML-configured rate-limiter settings and converts them into the runtime message rate
 * limiter from the logging namespace.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using SELREFEN.Util.Logging;

namespace SELREFEN.Util.Configuration.Logging
{
    [Description("Message Rate Limiter Configuration Object.")]
    public class MessageRateLimiter
    {
        [Description("Number of message events to average over.")]
        [XmlAttribute]
        public uint AveragingSpan = 5;

        [Description("Maximum Average Frequency of Events (specified as a period in seconds).")]
        [XmlAttribute]
        public double MaxFrequency = 60;

        protected internal IMessageRateLimiter Make()
        {
            uint averagingSpan = AveragingSpan;
            // MaxFrequency is read as a period in seconds, so the default 60 becomes a one-minute
            // TimeSpan passed with the averaging span of 5.
            var maxFreq = TimeSpan.FromSeconds(MaxFrequency);

            return new SELREFEN.Util.Logging.MessageRateLimiter(averagingSpan, maxFreq);
        }
    }
}
