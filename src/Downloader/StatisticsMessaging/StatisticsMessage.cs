using System;
using System.Collections.Generic;
using System.Linq;

namespace Downloader.StatisticsMessaging
{
    /// <summary>
    /// A message as URL query fields, stamped with the UTC time it was made.
    /// </summary>
    public abstract class StatisticsMessage
    {
        private readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        protected StatisticsMessage(string type)
        {
            Add("type", type);
            Add("timestamp", ActionStatus.GetISODateString());
        }

        /// <summary>
        /// Adds a value that is already fit for a query; null goes out empty.
        /// </summary>
        protected void Add(string name, object value)
        {
            fields.Add(new KeyValuePair<string, string>(name, value?.ToString() ?? string.Empty));
        }

        /// <summary>
        /// The fields that tell which installation, on which machine, sends the message.
        /// </summary>
        protected void AddInstallation(string hwid, string installId, string macAddress, string ipAddress, string sourceUrl, bool virtualization, string platform, string version, string emulatorType)
        {
            Add("hwid", hwid);
            Add("installId", installId);
            Add("macAddress", macAddress);
            Add("ipAddress", ipAddress);
            Add("sourceUrl", sourceUrl);
            Add("virtualization", virtualization);
            Add("platform", platform);
            Add("version", version);
            Add("emulatorType", emulatorType);
        }

        protected void AddEscaped(string name, string value)
        {
            Add(name, value == null ? null : Uri.EscapeDataString(value));
        }

        /// <summary>
        /// The fields as a query, after the source field.
        /// </summary>
        public string ToQuery(string source)
        {
            return string.Join("&", new[] { "source=" + Uri.EscapeDataString(source ?? string.Empty) }
                .Concat(fields.Select(x => x.Key + "=" + x.Value)));
        }
    }
}
