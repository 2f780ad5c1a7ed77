/*
 * Declares the queries over a subscription file: per-app data-collection settings and where they
 * come from, session and posting limits, and the download interval. It also declares the download
 * step itself, which reports a DownloadSubscriptionFileResult.
 */
namespace Evritra.QualityStats.Services.SubscriptionCache
{
    using System;
    using System.Collections.Generic;

    using CoreTypes;
    using FileDownloader;

    internal interface ISubscriptionManager
    {
        bool SubscriptionFileLoaded { get; }

        SettingReason DataCollectionGetLocation(string appId, string settingName);

        bool DataCollectionSetByAdminOrEvritra(string appId, string settingName);

        string GetSettingsValue(string settingName);

        uint GetDaysBetweenSubscriptionDownloads();

        int GetMaxMinutesForSession();

        int GetMaxMinutesBetweenPosts();

        Dictionary<string, string> GetSettings(string appId);

        bool DataCollectionEnabled(string appId, string setting);

        /// <summary>
        /// The two dates are passed by ref so the download can write back new last-modified and
        /// last-checked values to the caller.
        /// </summary>
        DownloadSubscriptionFileResult DownloadSubscriptionFile(uint MinDaysBetweenFileDownloads, ref DateTime lastModifiedDate, ref DateTime lastCheckedDate);
    }
}
