/*
 * Posts a JSON string to the one URL fixed by the configuration at construction and reports
 * whether the collector accepted it. Every failure, from a malformed URL to a timeout or an error
 * status, ends in the catch, so the caller only ever gets true or false.
 */
namespace Evritra.QualityStats.Services.Json
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;

    using Evritra.Tools.Logging;

    internal sealed class JsonTransmitterConfiguration
    {
        public JsonTransmitterConfiguration(string url)
        {
            Url = url;
        }

        public string Url { get; private set; }
    }

    /// <summary>
    /// Posts one JSON record to a collector.
    /// </summary>
    internal sealed class JsonTransmitter
    {
        /// <summary>
        /// HttpWebRequest.Timeout bounds both getting the request stream and waiting for the
        /// response.
        /// </summary>
        private const int TimeoutMilliseconds = 30000;
        private readonly JsonTransmitterConfiguration _configuration;

        public JsonTransmitter(JsonTransmitterConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// True when the collector answers with a 2xx status; any other answer or error gives false.
        /// </summary>
        public bool LogEvent(string json)
        {
            try
            {
                byte[] body = Encoding.UTF8.GetBytes(json);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_configuration.Url);
                request.Method = "POST";
                request.ContentType = "application/json";
                // The length is the UTF-8 byte count, not the character count: "é" is one
                // character but two bytes.
                request.ContentLength = body.Length;
                request.Timeout = TimeoutMilliseconds;
                // The body has to be fully written and the stream closed before GetResponse is
                // called.
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                // Most non-success statuses make GetResponse throw WebException, so they reach the
                // catch instead of the range check.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    int status = (int)response.StatusCode;
                    return status >= 200 && status < 300;
                }
            }
            catch (Exception ex)
            {
                // Logged at Information, so with an Error minimum severity these failures are
                // silent.
                Logger.Log(Logger.LogSeverity.Information, "Posting to {0} failed: {1}", _configuration.Url, ex.Message);
                return false;
            }
        }
    }
}
