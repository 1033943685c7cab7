/*
 * Holds the PlayStore data fields: source, caption, image, blacklist and main page URLs plus a
 * schedule, on top of ApplicationDataBase. All types are Serializable, so
 * RemoteDownloaderInfo.GetPlaystoreData can return them by value.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Downloader
{
    [Serializable]
    public class PlayStoreData : ApplicationDataBase
    {
        public string SourceUrl { get; set; }
        public string Caption { get; set; }
        public string ImageUrl { get; set; }
        public Schedule Schedule { get; set; }
        public string ApplicationBlacklistUrl { get; set; }
        public string MainPageUrl { get; set; }
    }

    [Serializable]
    public class Schedule
    {
        public ScheduleDefault ScheduleDefault { get; set; }

        public List<ScheduleData> ScheduleData { get; set; }
    }

    [Serializable]
    public class ScheduleDefault
    {
        public string Type { get; set; }
        public string Value { get; set; }
    }

    [Serializable]
    public class ScheduleData
    {
        /// <summary>
        /// Date is kept as a string; nothing here parses it.
        /// </summary>
        public string Date { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }
}
