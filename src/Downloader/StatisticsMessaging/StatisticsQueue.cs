using System.Net;

namespace Downloader.StatisticsMessaging
{
    /// <summary>
    /// Posts each message's fields as a form to the statistics server.
    /// </summary>
    public class StatisticsQueue : StatisticsMessagingQueue
    {
        public string Url { get; set; }

        protected override void Deliver(StatisticsMessage message)
        {
            using(var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                client.UploadString(Url, message.ToQuery(Source));
            }
        }
    }
}
