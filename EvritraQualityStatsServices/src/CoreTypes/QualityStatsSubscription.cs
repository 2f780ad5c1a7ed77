namespace Evritra.QualityStats.CoreTypes
{
    using System.Collections.Generic;
    using System.Xml.Serialization;

    /// <summary>
    /// The subscription file (subscription-1.2.xml) as read by XmlSerializer: global settings and
    /// the per-app entries.
    /// </summary>
    [XmlRoot("Subscription")]
    public class QualityStatsSubscription
    {
        [XmlArray("Settings")]
        [XmlArrayItem("Setting")]
        public List<QualityStatsSetting> Settings { get; set; }

        [XmlElement("App")]
        public List<QualityStatsApp> App { get; set; }
    }

    public class QualityStatsApp
    {
        [XmlAttribute("AppId")]
        public string AppId { get; set; }

        [XmlAttribute("ReportUsageStatistics")]
        public string ReportUsageStatistics { get; set; }

        [XmlElement("Setting")]
        public List<QualityStatsSetting> Setting { get; set; }
    }

    public class QualityStatsSetting
    {
        [XmlAttribute("Key")]
        public string Key { get; set; }

        [XmlAttribute("Value")]
        public string KeyValue { get; set; }
    }
}
