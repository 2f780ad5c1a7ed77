/*
 * Keeps pending events as newline-separated JSON records in one text file, plus an optional index
 * file that limits which records at the start of that file still count as pending. Every public
 * call runs its file work under a named system mutex, so processes built with the same prefix and
 * app name take turns on the same two files. Appending rewrites the file as the pending records
 * plus the new ones and removes the index. Reads return only the pending records, and
 * UpdateIndexFile narrows them by storing a new count.
 */
namespace Evritra.QualityStats.Services.EventOfflineCache
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;

    using Evritra.Tools.Logging;

    internal interface IEventCacheProvider
    {
        bool CacheHasData { get; }

        void ClearCache();

        void AddEventToCache(string jsonEvent);

        void AddEventsToCache(List<string> jsonEvents);

        List<string> ReadEventsFromCache();

        void UpdateIndexFile(int remaining);
    }

    /// <summary>
    /// Keeps unsent events in a text file, one JSON record a line. An index file, when present,
    /// holds how many records from the start of the file are still pending; a replay that sends
    /// from the end updates it after each record. A named mutex per file serializes the processes
    /// of one app. Records that would grow the file past maxBytes are dropped.
    /// </summary>
    internal sealed class TextFileCache : IEventCacheProvider
    {
        private readonly string _cacheFile;
        private readonly string _indexFile;
        private readonly long _maxBytes;
        private readonly Mutex _lock;

        public TextFileCache(string appName, string folder, string filePrefix, long maxBytes)
        {
            _cacheFile = Path.Combine(folder, filePrefix + appName + ".cache");
            _indexFile = Path.Combine(folder, filePrefix + appName + ".index");
            _maxBytes = maxBytes;
            // The mutex name is built from the same prefix and app name as the file paths, so
            // every instance using those files shares it.
            _lock = new Mutex(false, "EvritraQualityStatsCache-" + filePrefix + appName);
        }

        public bool CacheHasData
        {
            // Reads and trims the whole file under the lock just to test for one record.
            get { return ReadEventsFromCache().Any(); }
        }

        public void ClearCache()
        {
            Locked(() =>
            {
                File.Delete(_cacheFile);
                File.Delete(_indexFile);
            });
        }

        public void AddEventToCache(string jsonEvent)
        {
            AddEventsToCache(new List<string> { jsonEvent });
        }

        public void AddEventsToCache(List<string> jsonEvents)
        {
            Locked(() =>
            {
                // Records past the index were already sent: keep only the pending ones before appending.
                List<string> records = ReadPending();
                // Size counts string characters plus the newline, e.g. one 40-character record
                // with a two-character newline gives 42.
                long size = records.Sum(r => (long)r.Length + Environment.NewLine.Length);
                foreach (string jsonEvent in jsonEvents)
                {
                    // With a limit of 100, a 60-character event needs 42 + 62 = 104 and is
                    // dropped, yet a later shorter event can still fit.
                    if (size + jsonEvent.Length + Environment.NewLine.Length > _maxBytes)
                    {
                        Logger.Log(Logger.LogSeverity.Information, "Cache {0} is full, event dropped", _cacheFile);
                        continue;
                    }
                    records.Add(jsonEvent);
                    size += jsonEvent.Length + Environment.NewLine.Length;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(_cacheFile));
                File.WriteAllLines(_cacheFile, records);
                // The rewritten file now holds only pending records, so an old index would cut off
                // the new ones.
                File.Delete(_indexFile);
            });
        }

        public List<string> ReadEventsFromCache()
        {
            List<string> records = null;
            Locked(() => records = ReadPending());
            // Locked logs and swallows exceptions, leaving records null if reading failed, which
            // returns an empty list.
            return records ?? new List<string>();
        }

        public void UpdateIndexFile(int remaining)
        {
            Locked(() => File.WriteAllText(_indexFile, remaining.ToString()));
        }

        private List<string> ReadPending()
        {
            if (!File.Exists(_cacheFile))
            {
                return new List<string>();
            }
            List<string> records = File.ReadAllLines(_cacheFile).Where(l => l.Length > 0).ToList();
            int pending;
            // A missing, unparsable or too-large count keeps every record; a count of 3 over five
            // records keeps the first three.
            if (File.Exists(_indexFile) && int.TryParse(File.ReadAllText(_indexFile), out pending) && pending < records.Count)
            {
                records.RemoveRange(pending, records.Count - pending);
            }
            return records;
        }

        private void Locked(Action action)
        {
            _lock.WaitOne();
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception in TextFileCache: {0}", ex.Message);
            }
            finally
            {
                _lock.ReleaseMutex();
            }
        }
    }
}
