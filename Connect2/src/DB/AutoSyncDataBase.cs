/*
 * Stores and reads auto-sync history records in a local SQLite table through SqliteWrapper.
 * AutoSyncRecord is the row shape. AutoSyncDataBase builds SQL text fragments from it, a
 * positional VALUES list for inserts and a WHERE/ORDER BY suffix for queries, and hands them to
 * the wrapper. It then turns the returned reader back into records by column position. Default
 * lazily creates one shared instance over a file under the user's local application data folder.
 * Failures inside the data methods are logged and returned as null, false or an empty list, and
 * after Dispose reads return null and writes return false.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;

using NLog;

using Connect2.Models;
using Connect2.Models.Core;


namespace Connect2.DB
{
    /// <summary>
    /// Stored as its integer value, so fail is 0 and success is 1 in the table; reordering the
    /// members changes how existing rows read back.
    /// </summary>
    public enum AutoSyncResult
    {
        fail,
        success,
    }

    /// <summary>
    /// One row of AutoSyncTable; the settable properties map to columns 0 to 10 in declaration
    /// order, while AllFileNumber and EndTimeString are computed and never stored.
    /// </summary>
    public class AutoSyncRecord
    {
        /// <summary>
        /// Assigned by SQLite autoincrement on insert; the value set here is never written, because
        /// the insert sends null for this column.
        /// </summary>
        public int ID { get; set; }
        
        public string DeviceID { get; set; }

        /// <summary>
        /// Persisted as the integer of the flags value, so a combined kind such as Photo|Video is
        /// stored as 5.
        /// </summary>
        public AutoSyncKindType SyncKind { get; set; }

        public AutoSyncActionType SyncAction { get; set; }

        /// <summary>
        /// Written as text with second precision, so any fraction of a second is dropped on the
        /// round trip.
        /// </summary>
        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public AutoSyncResult SyncResult { get; set; }

        public int ImageFileNumber { get; set; }

        public int VedioFileNumber { get; set; }

        public int AudioFileNumber { get; set; }

        public int OtherFileNumber { get; set; }

        /// <summary>
        /// Sum of the four counts, e.g. 3 images, 1 video, 0 audio and 2 others give 6.
        /// </summary>
        public int AllFileNumber { get { return VedioFileNumber + AudioFileNumber + OtherFileNumber + ImageFileNumber; } }

        /// <summary>
        /// Month-first display text with minute precision; seconds are not shown.
        /// </summary>
        public string EndTimeString { get { return EndTime.ToString("MM-dd-yyyy HH:mm"); } }
    }

    internal class AutoSyncDataBase
    {
        #region Singleton
        /// <summary>
        /// Creates the folder and the shared instance on first access and returns that same
        /// instance afterwards; a failed database open still leaves a non-null instance whose
        /// methods return null or false.
        /// </summary>
        public static AutoSyncDataBase Default
        {
            get
            {
                if (AutoSyncDataBase._defaultInstance == null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(AutoSyncDataBase._DefaultDatabaseFileFullPath));
                    AutoSyncDataBase._defaultInstance = new AutoSyncDataBase(AutoSyncDataBase._DefaultDatabaseFileFullPath);
                }
                return AutoSyncDataBase._defaultInstance;
            }
        }

        private static string _DefaultDatabaseFileFullPath
        {
            // File.Create does not create folders: Default creates this folder first.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evritra", "Connect2", "AutoSyncInfo.db"); }
        }

        private static string _TableName
        {
            get { return "AutoSyncTable"; }
        }

        /// <summary>
        /// Schema text placed inside CREATE TABLE; the column order here must match the positional
        /// VALUES list in _ConstructTableRowData and the reader indices in
        /// _ParseRecordsFromDataReader.
        /// </summary>
        private static string _TableRowStructure
        {
            get
            {
                StringBuilder builder = new StringBuilder();

                builder.Append("ID integer NOT NULL PRIMARY KEY autoincrement,");
                builder.Append("DeviceID varchar(128) NOT NULL,");
                builder.Append("SyncKind integer NOT NULL,");
                builder.Append("SyncAction integer NOT NULL,");
                builder.Append("StartTime datetime NOT NULL,");
                builder.Append("EndTime datetime NOT NULL,");
                builder.Append("SyncResult integer NOT NULL,");
                builder.Append("ImageFileNumber integer NOT NULL,");
                builder.Append("VedioFileNumber integer NOT NULL,");
                builder.Append("AudioFileNumber integer NOT NULL,");
                builder.Append("OtherFileNumber integer NOT NULL");

                return builder.ToString();
            }
        }
        
        /// <summary>
        /// Doubles each single quote so the value stays inside a quoted SQL literal, e.g. a'b
        /// becomes a''b; null passes through unchanged.
        /// </summary>
        private static string _EscapeSqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Builds the comma-separated list for an INSERT that has no column list, so all eleven
        /// values must appear in schema order.
        /// </summary>
        private static string _ConstructTableRowData(AutoSyncRecord record)
        {
            StringBuilder builder = new StringBuilder();

            try
            {
                // null lets the autoincrement primary key choose the ID.
                builder.AppendFormat("null,");
                // A null DeviceID formats as an empty string, giving '' which still satisfies NOT
                // NULL.
                builder.AppendFormat("'{0}',", _EscapeSqlText(record.DeviceID));
                builder.AppendFormat("{0},", (int)record.SyncKind);
                builder.AppendFormat("{0},", (int)record.SyncAction);
                // Fixed yyyy-MM-dd HH:mm:ss text, which GetDateTime parses back when the row is
                // read.
                builder.AppendFormat("'{0}',", record.StartTime.ToString("yyyy-MM-dd HH:mm:ss"));
                builder.AppendFormat("'{0}',", record.EndTime.ToString("yyyy-MM-dd HH:mm:ss"));
                builder.AppendFormat("{0},", (int)record.SyncResult);
                builder.AppendFormat("{0},", record.ImageFileNumber);
                builder.AppendFormat("{0},", record.VedioFileNumber);
                builder.AppendFormat("{0},", record.AudioFileNumber);
                builder.AppendFormat("{0}", record.OtherFileNumber);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "AutoSyncDataBase _ConstructTableRowData Failed.");
            }

            return builder.ToString();
        }
        
        /// <summary>
        /// Returns the text appended after SELECT * FROM table. A null or empty deviceID yields an
        /// empty string, meaning every row, and in that case desc has no effect.
        /// </summary>
        private static string _ConstructTableQueryCondition(string deviceID, bool desc = false)
        {
            string condition = "";

            try
            {
                if (!string.IsNullOrEmpty(deviceID))
                {
                    if (desc == true)
                    {
                        // Puts the newest insert first by ID, which GetLatestRecord relies on;
                        // this is insertion order, not StartTime or EndTime order.
                        condition = string.Format("WHERE DeviceID='{0}' ORDER BY ID desc", _EscapeSqlText(deviceID));
                    }
                    else
                    {
                        condition = string.Format("WHERE DeviceID='{0}'", _EscapeSqlText(deviceID));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "TrustDevicesDatabase _ConstructTableQueryCondition Failed.");
            }

            return condition;
        }
        
        /// <summary>
        /// Reads rows by fixed column index and disposes the reader. A row that fails conversion
        /// stops the loop, but the rows read before it are still returned.
        /// </summary>
        private static IEnumerable<AutoSyncRecord> _ParseRecordsFromDataReader(SQLiteDataReader reader)
        {
            // Runs outside the try, so anything it raises reaches the caller's catch rather than
            // the log here.
            Foundation.Util.Conditions.CheckNotNull(reader);

            ICollection<AutoSyncRecord> records = new List<AutoSyncRecord>();
           
            try
            {
                // Disposing here closes the reader that QueryDataFromTable hands over still open.
                using (reader)
                {
                    while (reader.Read())
                    {
                        AutoSyncRecord record = new AutoSyncRecord();
                        record.ID = reader.GetInt32(0);
                        record.DeviceID = reader.GetString(1);
                        // Stored integers are cast to the enums without range checks, so an
                        // unknown value becomes an unnamed enum value.
                        record.SyncKind = (AutoSyncKindType)reader.GetInt32(2);
                        record.SyncAction = (AutoSyncActionType)reader.GetInt32(3);
                        record.StartTime = reader.GetDateTime(4);
                        record.EndTime = reader.GetDateTime(5);
                        record.SyncResult = (AutoSyncResult)reader.GetInt32(6);
                        record.ImageFileNumber = reader.GetInt32(7);
                        record.VedioFileNumber = reader.GetInt32(8);
                        record.AudioFileNumber = reader.GetInt32(9);
                        record.OtherFileNumber = reader.GetInt32(10);

                        records.Add(record);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "AutoSyncDataBase _ParseRecordsFromDataReader Failed.");
            }

            return records;
        }
        #endregion Singleton

        public AutoSyncDataBase(string databaseFileFullPath) 
        {
            _Initialize(databaseFileFullPath);
        }

        public void Dispose()
        {
            _Cleanup();
        }

        /// <summary>
        /// False when the wrapper is missing or the count query fails, so false does not prove the
        /// table is empty.
        /// </summary>
        public bool HasRecords
        {
            get
            {
                if (_SQLiteDatabase != null)
                {
                    return _SQLiteDatabase.HasRowsInTable();
                }
                return false;
            }
        }

        /// <summary>
        /// Returns null when the wrapper is missing, and an empty list when the query or parsing
        /// throws.
        /// </summary>
        public IEnumerable<AutoSyncRecord> GetAllRecords()
        {
            IEnumerable<AutoSyncRecord> records = new List<AutoSyncRecord>();

            try
            {
                if (_SQLiteDatabase == null)
                {
                    return null;
                }

                // A null condition selects every row.
                records = _ParseRecordsFromDataReader(
                    _SQLiteDatabase.QueryDataFromTable(_ConstructTableQueryCondition(null)));
             }
            catch (Exception ex)
            {
                Logger.Error(ex, "AutoSyncDataBase GetAllRecords Failed.");
            }

            return records;
        }

        /// <summary>
        /// Returns only rows whose DeviceID equals the argument; a null or empty id behaves like
        /// GetAllRecords.
        /// </summary>
        public IEnumerable<AutoSyncRecord> GetRecords(string deviceID)
        {
            IEnumerable<AutoSyncRecord> records = new List<AutoSyncRecord>();

            try
            {
                if (_SQLiteDatabase == null)
                {
                    return null;
                }

                records = _ParseRecordsFromDataReader(
                    _SQLiteDatabase.QueryDataFromTable(_ConstructTableQueryCondition(deviceID)));
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "AutoSyncDataBase GetAllRecords Failed.");
            }

            return records;
        }

        /// <summary>
        /// Takes the first row of the descending-ID query, which is the most recently inserted
        /// record for the device. With a null or empty id no ordering is added, so it returns
        /// whatever row SQLite yields first for the whole table.
        /// </summary>
        public AutoSyncRecord GetLatestRecord(string deviceID)
        {
            try
            {
                if (_SQLiteDatabase == null)
                {
                    return null;
                }

                IEnumerable<AutoSyncRecord> records = _ParseRecordsFromDataReader(
                     _SQLiteDatabase.QueryDataFromTable(_ConstructTableQueryCondition(deviceID, true)));

                if (records != null)
                {
                    return records.FirstOrDefault();
                }

                return null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "AutoSyncDataBase GetAllRecords Failed.");
                return null;
            }
        }

        /// <summary>
        /// Inserts under a lock on this instance; UpdateRecord holds the same lock around its
        /// remove and add, which works because the same thread can re-enter it.
        /// </summary>
        public bool AddRecord(AutoSyncRecord record)
        {
            bool isSuccess = false;
            try
            {
                lock (this)
                {
                    if (_SQLiteDatabase == null)
                    {
                        return false;
                    }

                    // A failed insert is logged by the wrapper and comes back here as false.
                    isSuccess = _SQLiteDatabase.AddRowDataToTable(_ConstructTableRowData(record));
                }
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Logger.Error(ex, "AutoSyncDataBase AddRecord Failed.");
            }

            return isSuccess;
        }
       
        /// <summary>
        /// Deletes every row whose DeviceID equals record.DeviceID, not only the row with
        /// record.ID; the value is passed as a bound parameter.
        /// </summary>
        public bool RemoveRecord(AutoSyncRecord record)
        {
            bool isSuccess = false;
            try
            {
                isSuccess = _SQLiteDatabase.RemoveRowDataFromTable("DeviceID", record.DeviceID);
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Logger.Error(ex, "AutoSyncDataBase RemoveRecord Failed.");
            }

            return isSuccess;
        }
        
        /// <summary>
        /// Removes all rows for the device, then inserts this record as a new row with a new ID, so
        /// after a successful remove the device has one record. The remove result is not checked,
        /// so the insert runs even when the delete fails.
        /// </summary>
        public bool UpdateRecord(AutoSyncRecord record)
        {
            bool isSuccess = false;
            try
            {
                lock (this)
                {
                    RemoveRecord(record);
                    isSuccess = AddRecord(record);
                }
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Logger.Error(ex, "AutoSyncDataBase UpdateRecord Failed.");
            }

            return isSuccess;

        }
       
        #region Private Member
        /// <summary>
        /// If GetInstance returns null, _SQLiteDatabase stays null and every public method falls
        /// back to null or false.
        /// </summary>
        private void _Initialize(string databaseFileFullPath)
        {
            try
            {
                _DatabaseFileFullPath = databaseFileFullPath;

                if (_SQLiteDatabase == null)
                {
                    // Passes a key name that the wrapper resolves to a passphrase. No singleton
                    // flag is passed, so each AutoSyncDataBase gets its own connection.
                    _SQLiteDatabase = SqliteWrapper.GetInstance(_DatabaseFileFullPath, _TableName, _TableRowStructure, "SqlliteAutoSync");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "AutoSyncDataBase _Initialize Failed.");
            }
        }

        /// <summary>
        /// Setting the field to null makes a second call a no-op and makes later reads return null
        /// and writes return false.
        /// </summary>
        private void _Cleanup()
        {
            try
            {
                if (_SQLiteDatabase != null)
                {
                    _SQLiteDatabase.Dispose();
                    _SQLiteDatabase = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "AutoSyncDataBase _Cleanup Failed.");
            }
        }

        private string _DatabaseFileFullPath { get; set; }
        private SqliteWrapper _SQLiteDatabase { get; set; }
        #endregion Private Member

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Backing field for Default; Dispose does not reset it, so Default keeps returning the
        /// same instance, now without a database.
        /// </summary>
        private static AutoSyncDataBase _defaultInstance = null;
    }
}
