namespace Evritra.QualityStats
{
    using System.Collections.Generic;

    /// <summary>
    /// What a logging worker gets: the event's fields and the JSON format to use. formatData is
    /// taken and not kept.
    /// </summary>
    internal sealed class BackgroundWorkerParameters
    {
        public BackgroundWorkerParameters(Dictionary<string, string> eventData, bool formatData, bool useNewFormat)
        {
            EventData = eventData;
            UseNewFormat = useNewFormat;
        }

        public Dictionary<string, string> EventData { get; private set; }

        public bool UseNewFormat { get; private set; }
    }
}
