using System;
using System.IO;
using System.Net;
using Evritra.CertificateValidation;
using Evritra.QualityStats.Services.FileAndDirectroryPermissions;
using Evritra.Tools.InternetAccess;
using Evritra.Tools.Logging;
using Microsoft.Win32;

namespace Evritra.QualityStats.Services.FileDownloader
{
    public sealed class SubscriptionFileDownloader
    {
        private static readonly string QualityStatsRegKey = @"HKEY_LOCAL_MACHINE\Software\Evritra\QualityStats";
        private static readonly string QualityStatsTestValue = @"QSTest";
        #region Share methods

        /// <summary>
        /// Determines whether we have attempted to download the file.
        /// </summary>
        /// <param name="MinDaysBetweenFileDownloads">Minimum days between file downloads.</param>
        /// <param name="lastAttempt">The last attempt.</param>
        /// <returns>
        /// <c>true</c> if [have we attempted to download the file] [the specified minimum days between file downloads]; otherwise, <c>false</c>.
        /// </returns>
        public static bool HaveWeAttemptedToDownloadTheFile(uint MinDaysBetweenFileDownloads, ref DateTime lastAttempt)
        {
            bool result = true;

            // Perform the download if LastAttempt is more the MinDaysBetweenFileDownloads
            if ((uint)(DateTime.Now.Date - lastAttempt.Date).Days > MinDaysBetweenFileDownloads)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Determines whether the file has been properly trusted.
        /// </summary>
        /// <param name="subscriptionFile">XML file path of the subscription file.</param>
        /// <param name="missingFileIsTrusted">if not found, is file trusted.</param>
        /// <returns>
        ///   <c>true</c> if the specified subscription file is trusted; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsFileTrusted(string subscriptionFile, bool missingFileIsTrusted)
        {
            // The flag decides the result only when the file is absent; a present file is always
            // checked by its signature.
            bool trusted = missingFileIsTrusted;

            if (File.Exists(subscriptionFile))
            {
                trusted = (XMLFileValidator.GetTrustStatus(subscriptionFile) == TrustStatus.Trusted);
            }
            return trusted;
        }

        /// <summary>
        /// Downloads the new subscription file.
        /// </summary>
        /// <param name="subscriptionFileUrl">URL of the subscription file.</param>
        /// <param name="subscriptionFolder">Folder where we keep subscription files</param>
        /// <param name="lastModifiedDate">Last modified date of the subscription file.</param>
        /// <returns>Indicates the result of the request</returns>
        public static DownloadSubscriptionFileResult DownloadFile(string subscriptionFileUrl, string subscriptionFolder, string xmlFileName, ref DateTime lastModifiedDate, bool notFoundOK = false)
        {
            DownloadSubscriptionFileResult answer = DownloadSubscriptionFileResult.Success;
            try
            {
                if (ToolsInet.IsInternetAvailable())
                {
                    Uri url = null;
                    FileDownloadHttp fileDownloader = new FileDownloadHttp(null);
                    FileDownloadInfoHttp fileDownloadHttpResult = null;
                    // This date goes to the downloader with the request and is updated only after
                    // a trusted file has been downloaded.
                    DateTime lastModified = lastModifiedDate;
                    string tempDownloadFolder = Path.GetTempPath();

                    url = new Uri(subscriptionFileUrl);
                    Logger.Log(Logger.LogSeverity.Information, "Subscription File information: Uri = {0}, Last Modified Date = {1}, target folder = {2}, delete = true", url, lastModified, tempDownloadFolder);
                    fileDownloadHttpResult = fileDownloader.DownloadFile(url, lastModified, tempDownloadFolder, true, notFoundOK);

                    if (fileDownloadHttpResult.HttpStatus == HttpStatusCode.OK)
                    {
                        Logger.Log(Logger.LogSeverity.Information, "XML File downloaded");
                        // The downloaded file is looked for in the temp folder under xmlFileName,
                        // not under a name taken from the URL.
                        string tempFilePath = Path.Combine(tempDownloadFolder, xmlFileName);
                        // Passing false means a missing downloaded file counts as untrusted, so
                        // nothing is copied.
                        if (SubscriptionFileDownloader.IsFileTrusted(tempFilePath, false))
                        {
                            Logger.Log(Logger.LogSeverity.Information, "XML File trusted");
                            // The new date is stored only for a trusted file, so an untrusted
                            // download is requested again next time.
                            lastModifiedDate = (DateTime)fileDownloadHttpResult.DateLastModified;
                            answer = SubscriptionFileDownloader.CopyNewSubscriptionFile(xmlFileName, tempDownloadFolder, subscriptionFolder);
                        }
                        else
                        {
                            Logger.Log(Logger.LogSeverity.Information, "Downloaded File {0} not trusted", subscriptionFileUrl);
                            answer = DownloadSubscriptionFileResult.Untrusted;
                        }
                    }
                    else if (fileDownloadHttpResult.HttpStatus == HttpStatusCode.NotModified)
                    {
                        answer = DownloadSubscriptionFileResult.NotModified;
                    }
                    else if (fileDownloadHttpResult.HttpStatus == HttpStatusCode.NotFound)
                    {
                        answer = DownloadSubscriptionFileResult.NotFound;
                    }
                    else
                    {
                        // Any other status fails the download; a missing status becomes
                        // ServerCannotBeFound.
                        string httpStatus = "null";
                        if (fileDownloadHttpResult.HttpStatus.HasValue)
                        {
                            httpStatus = fileDownloadHttpResult.HttpStatus.ToString();
                            answer = DownloadSubscriptionFileResult.Failed;
                        }
                        else
                        {
                            answer = DownloadSubscriptionFileResult.ServerCannotBeFound;
                        }
                        Logger.Log(Logger.LogSeverity.Information, "Http Status was {0}", httpStatus);
                    }
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Information, "Internet not available");
                    answer = DownloadSubscriptionFileResult.ServerCannotBeFound;
                }
            }
            catch (Exception ex)
            {
                // All exceptions, including an invalid URL, become Failed rather than reaching the
                // caller.
                Logger.Log(Logger.LogSeverity.Information, "Exception Occurred in {0}: {1}", "SubscriptionManager.DownloadSubscriptionFile:", ex.Message);
                answer = DownloadSubscriptionFileResult.Failed;
            }
            return answer;
        }

        #endregion Share methods

        /// <summary>
        /// Copies the new subscription file.
        /// </summary>
        /// <param name="downloadFolder">Folder of the new subscription file.</param>
        /// <param name="xmlFileName">Name of the subscription file.</param>
        /// <returns>Indicates the result of the operation</returns>
        private static DownloadSubscriptionFileResult CopyNewSubscriptionFile(string xmlFileName, string downloadFolder, string subscriptionFolder)
        {
            // Move the subscription file to the proper location
            DownloadSubscriptionFileResult answer = DownloadSubscriptionFileResult.Success;
            try
            {
                string tempPath = Path.Combine(downloadFolder, xmlFileName);
                string subscriptionFile = Path.Combine(subscriptionFolder, xmlFileName);

                try
                {
                    // First see if it exists, and if so, delete, it.
                    if (File.Exists(subscriptionFile))
                    {
                        File.Delete(subscriptionFile);
                    }
                }
                catch
                {
                    // Probably failed because the file is Read-only, rempve Read-only attributes and try again.
                    FileAttributes attributes = File.GetAttributes(subscriptionFile);
                    attributes = RemoveAttribute(attributes, FileAttributes.Hidden);
                    attributes = RemoveAttribute(attributes, FileAttributes.ReadOnly);
                    File.SetAttributes(subscriptionFile, attributes);
                    File.Delete(subscriptionFile);
                }

                // Now move the fiel to the new file.
                File.Move(tempPath, subscriptionFile);

                // Apply "Full Control" attribute.
                PermissionManager.SetFileModifyByAll(subscriptionFile);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception Occurred in {0}: {1}", "SubscriptionManager.CopyNewSubscriptionFile:", ex.Message);
                answer = DownloadSubscriptionFileResult.Failed;
            }

            return answer;
        }
        /// <summary>
        /// Removes the attribute.
        /// </summary>
        /// <param name="attributes">Attributes to work from</param>
        /// <param name="attributesToRemove">Attributes to remove from set</param>
        /// <returns>Returns final set of attributes</returns>
        private static FileAttributes RemoveAttribute(FileAttributes attributes, FileAttributes attributesToRemove)
        {
            return attributes & ~attributesToRemove;
        }

        #region UseDevelopmentServer
        /// <summary>
        /// If QS registry key contain "QSTest" and its value equals 1, the QS subscription process will
        /// connect to the test server, otherwise, the subscription process will connect to the production
        /// server.
        /// </summary>
        public static bool UseDevelopmentServer()
        {
            bool useDevelopment = false;
            // The third argument to Registry.GetValue applies only when the value is missing; if
            // the key itself is absent the call returns null.
            object qstest = Registry.GetValue(QualityStatsRegKey ,QualityStatsTestValue, 0);
            if (qstest != null)
            {
                // Only a DWORD of 1 selects the test server; a string "1" or any other type fails
                // the cast and leaves production in use.
                int? testValue = qstest as int?;
                if (testValue.HasValue)
                {
                    if (1 == testValue.Value)
                    {
                        useDevelopment = true;
                    }
                }
            }
            return useDevelopment;
        }
        #endregion UseDevelopmentServer
    }
}
