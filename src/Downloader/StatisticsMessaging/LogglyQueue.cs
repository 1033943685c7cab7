using System;
using System.Net;
using System.Xml;

namespace Downloader.StatisticsMessaging
{
    /// <summary>
    /// Posts each message to Loggly's HTTP input, tagged with Source. Its settings are those of
    /// the Loggly appender in the log4net section: rootUrl and customerToken.
    /// </summary>
    public class LogglyQueue : StatisticsMessagingQueue
    {
        public string RootUrl { get; set; }
        public string CustomerToken { get; set; }

        /// <summary>
        /// A queue with the Loggly appender's settings, or null when the section has none.
        /// </summary>
        public LogglyQueue GetLogglyQueue(XmlElement log4netSection)
        {
            var appender = log4netSection?.SelectSingleNode("appender[contains(@type, 'Loggly')]");

            RootUrl = appender?.SelectSingleNode("rootUrl/@value")?.Value;
            CustomerToken = appender?.SelectSingleNode("customerToken/@value")?.Value;

            if(string.IsNullOrEmpty(RootUrl) || string.IsNullOrEmpty(CustomerToken))
            {
                log.Info("Loggly is not configured.");
                return null;
            }

            return this;
        }

        protected override void Deliver(StatisticsMessage message)
        {
            using(var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "text/plain";
                client.UploadString(new Uri(new Uri(RootUrl), string.Format("inputs/{0}/tag/{1}/", CustomerToken, Uri.EscapeDataString(Source ?? string.Empty))), message.ToQuery(Source));
            }
        }
    }
}
