using log4net;
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;

namespace Downloader.StatisticsMessaging
{
    /// <summary>
    /// Send only queues a message; the sender thread that Start begins delivers them one by one,
    /// and Stop lets it deliver what is still queued before it ends.
    /// </summary>
    public abstract class StatisticsMessagingQueue
    {
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly BlockingCollection<StatisticsMessage> messages = new BlockingCollection<StatisticsMessage>();
        private Thread sender;

        public string Source { get; set; }

        public void Start()
        {
            sender = new Thread(SendQueued) { IsBackground = true, Name = GetType().Name };
            sender.Start();
        }

        public void Send(StatisticsMessage message)
        {
            messages.Add(message);
        }

        public void Stop()
        {
            messages.CompleteAdding();
            sender?.Join();
        }

        protected abstract void Deliver(StatisticsMessage message);

        private void SendQueued()
        {
            foreach(StatisticsMessage message in messages.GetConsumingEnumerable())
            {
                try
                {
                    Deliver(message);
                }
                catch(Exception exc)
                {
                    log.Error(string.Format("{0} failed to send a message.", GetType().Name), exc);
                }
            }
        }
    }
}
