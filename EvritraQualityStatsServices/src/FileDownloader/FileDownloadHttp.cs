namespace Evritra.QualityStats.Services.FileDownloader
{
    using System;
    using System.IO;
    using System.Net;

    using Evritra.Tools.Logging;

    public enum DownloadSubscriptionFileResult
    {
        Success,
        NotModified,
        NotFound,
        AlreadyAttemptedDownloadToday,
        ServerCannotBeFound,
        Untrusted,
        Failed
    }

    /// <summary>
    /// The answer to one download: the HTTP status (none when the server could not be reached) and
    /// the file's last-modified date.
    /// </summary>
    public sealed class FileDownloadInfoHttp
    {
        public HttpStatusCode? HttpStatus { get; set; }

        public DateTime? DateLastModified { get; set; }
    }

    /// <summary>
    /// Downloads a file over HTTP(S) into a folder, under the last segment of its URL, asking only
    /// for a copy newer than the last-modified date when one is known.
    /// </summary>
    public sealed class FileDownloadHttp
    {
        private const int TimeoutMilliseconds = 30000;
        private readonly IWebProxy _proxy;

        /// <param name="proxy">The proxy to use; null for the system's.</param>
        public FileDownloadHttp(IWebProxy proxy)
        {
            _proxy = proxy;
        }

        public FileDownloadInfoHttp DownloadFile(Uri url, DateTime lastModified, string targetFolder, bool deleteExisting, bool notFoundOK)
        {
            FileDownloadInfoHttp info = new FileDownloadInfoHttp();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            if (_proxy != null)
            {
                request.Proxy = _proxy;
            }
            request.Timeout = TimeoutMilliseconds;
            if (lastModified != DateTime.MinValue)
            {
                request.IfModifiedSince = lastModified;
            }
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    string target = Path.Combine(targetFolder, Path.GetFileName(url.LocalPath));
                    if (deleteExisting && File.Exists(target))
                    {
                        File.Delete(target);
                    }
                    using (Stream input = response.GetResponseStream())
                    using (FileStream output = File.Create(target))
                    {
                        input.CopyTo(output);
                    }
                    info.HttpStatus = response.StatusCode;
                    info.DateLastModified = response.LastModified;
                }
            }
            catch (WebException ex)
            {
                // 304 and 404 come back as exceptions that carry the response; no response means
                // the server was not reached.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    info.HttpStatus = response.StatusCode;
                    response.Close();
                }
                if (info.HttpStatus != HttpStatusCode.NotModified && !(notFoundOK && info.HttpStatus == HttpStatusCode.NotFound))
                {
                    Logger.Log(Logger.LogSeverity.Information, "Download of {0} failed: {1}", url, ex.Message);
                }
            }
            return info;
        }
    }
}
