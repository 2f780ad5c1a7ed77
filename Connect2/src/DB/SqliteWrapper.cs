/*
 * Owns one SQLite connection to a single table and runs simple commands against it, each in its
 * own transaction. GetInstance first makes sure the file exists, then returns a new wrapper or one
 * shared static instance. The constructor opens the connection, applies an optional passphrase
 * obtained from SecureManager, and creates the table from caller-supplied schema text when the
 * table is missing. Callers pass SQL fragments, which are placed into fixed format strings along
 * with the table name. Operations log exceptions and report failure as false or null, and Dispose
 * closes the connection.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;

using CommonServiceLocator;
using NLog;

using Connect2.Security;


namespace Connect2.DB
{
    internal class SqliteWrapper : IDisposable
    {
        #region Singleton
        /// <summary>
        /// Returns null when the file check fails or construction throws. With isSingleton true,
        /// the first call's path, table and key are used for every later singleton call, so a
        /// second call that names another table still gets the first table's wrapper.
        /// </summary>
        public static SqliteWrapper GetInstance(string databaseFileFullPath,
            string tableName, string tableRowStructure, string passwordkey = null, bool isSingleton = false)
        {
            SqliteWrapper instance = null;
            try 
            {
                if (_IsValidDatabaseFileFullPath(databaseFileFullPath))
                {
                    if (isSingleton)
                    {
                        if (SqliteWrapper._defaultSQLiteDatabaseHelper == null)
                        {
                            SqliteWrapper._defaultSQLiteDatabaseHelper = new SqliteWrapper(databaseFileFullPath, tableName, tableRowStructure, passwordkey);
                        }
                        instance = SqliteWrapper._defaultSQLiteDatabaseHelper;
                    }
                    else
                    {
                        instance = new SqliteWrapper(databaseFileFullPath, tableName, tableRowStructure, passwordkey);
                    }
                }                
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SQLite GetInstance Failed.");
            }

            return instance;
        }

        /// <summary>
        /// Creates an empty file when none exists and returns true unless an exception is thrown,
        /// such as for a missing folder; an existing file is accepted without inspecting its
        /// contents.
        /// </summary>
        private static bool _IsValidDatabaseFileFullPath(string databaseFileFullPath) 
        {
            bool isAvailable = false;
            try
            {
                if (!File.Exists(databaseFileFullPath))
                {
                    // File.Create returns an open stream, so it is closed at once so that SQLite
                    // can open the file.
                    FileStream stream = File.Create(databaseFileFullPath);
                    isAvailable = stream != null;
                    stream.Close();
                }

                isAvailable = true;
            }
            catch (Exception ex) 
            {
                isAvailable = false;
                Logger.Error(ex, "SQLite _IsValidDatabaseFileFullPath Failed.");
            }

            return isAvailable;
        }

        /// <summary>
        /// {0} is the file path; the connection string carries no other options.
        /// </summary>
        private static string _FormattedConnectionString
        {
            get { return "DATA SOURCE={0}"; }
        }
        
        private static string _FormattedGetRowCountFromTableCommand 
        {
            get { return "SELECT COUNT(*) FROM {0}"; }
        }

        private static string _FormattedCreateTableCommand
        {
            get { return "CREATE TABLE {0}({1})"; }
        }

        private static string _FormattedAddDataToTableCommand
        {
           get{ return "INSERT INTO {0} VALUES({1})";}
        }

        private static string _FormattedDeleteDataFromTableCommand
        {
            // Only the value is bound as @columnData; the column name is formatted directly into
            // the text.
            get { return "DELETE FROM {0} WHERE {1}=@columnData"; }
        }

        private static string _FormattedDropTableCommand
        {
            get { return "DROP TABLE {0}"; }
        }

        private static string _FormattedQueryDataFromTableCommand
        {
            // {1} is the caller's condition text, which may be empty.
            get { return "SELECT * FROM {0} {1}"; }
        }
        #endregion Singleton



        #region Constructor & Dispose
        /// <summary>
        /// Exceptions inside _Initialize are logged, so construction succeeds even when the
        /// connection failed to open; later calls then fail and return false or null.
        /// </summary>
        public SqliteWrapper(string databaseFileFullPath, 
            string tableName, string tableRowStructure, string passwordkey)
        {
            _Initialize(databaseFileFullPath, tableName, tableRowStructure, passwordkey);
        }

        public void Dispose()
        {
            _Cleanup();
        }
        #endregion Constructor & Dispose



        #region Public Member
        /// <summary>
        /// Returns the reader while it is still open, so the caller owns it and must dispose it.
        /// Any failure, including a malformed condition fragment, returns null.
        /// </summary>
        public SQLiteDataReader QueryDataFromTable(string queryCondition) 
        {
            SQLiteDataReader reader = null;

            try
            {
                using (SQLiteTransaction transaction = _Connection.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(_Connection))
                    {
                        command.CommandText = string.Format(_FormattedQueryDataFromTableCommand, _TableName, queryCondition);

                        reader = command.ExecuteReader();
                    }
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                reader = null;
                Logger.Error(ex, "SQLite QueryDataFromTable Failed.");
            }

            return reader;
        }

        /// <summary>
        /// rowData is placed inside VALUES(...) unchanged, so it must already be valid, escaped SQL
        /// text; true means the insert committed.
        /// </summary>
        public bool AddRowDataToTable(string rowData)
        {
            bool isSuccess = false;

            try
            {
                using (SQLiteTransaction transaction = _Connection.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(_Connection))
                    {
                        command.CommandText = string.Format(_FormattedAddDataToTableCommand, _TableName, rowData);

                        command.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
                isSuccess = true;
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Logger.Error(ex, "SQLite AddRowDataToTable Failed.");
            }

            return isSuccess;
        }

        /// <summary>
        /// Deletes every row whose column equals the value. A null value is bound as an empty
        /// string, so it matches empty values rather than SQL NULL. True means the statement
        /// committed, even when no row matched.
        /// </summary>
        public bool RemoveRowDataFromTable(string columnName, string columnData)
        {
            bool isSuccess = false;

            try
            {
                using (SQLiteTransaction transaction = _Connection.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(_Connection))
                    {
                        command.CommandText = string.Format(_FormattedDeleteDataFromTableCommand, _TableName, columnName);
                        command.Parameters.AddWithValue("@columnData", columnData ?? string.Empty);

                        command.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
                isSuccess = true;
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Logger.Error(ex, "SQLite RemoveRowDataFromTable Failed.");
            }

            return isSuccess;
        }

        /// <summary>
        /// Drops the table and recreates it from the stored schema in one transaction; the result
        /// is whether the table exists afterwards.
        /// </summary>
        public bool RemoveAllDataFromTable()
        {
            bool isSuccess = false;

            try
            {
                using (SQLiteTransaction transaction = _Connection.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(_Connection))
                    {
                        command.CommandText = string.Format(_FormattedDropTableCommand, _TableName);

                        command.ExecuteNonQuery();

                        isSuccess = _CreateTableIfNotAvailable(command);
                    }
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Logger.Error(ex, "SQLite RemoveAllDataFromTable Failed.");
            }

            return isSuccess;
        }

        /// <summary>
        /// True only when COUNT(*) is above zero; a missing table or an unopened connection gives
        /// false.
        /// </summary>
        public bool HasRowsInTable()
        {
            bool isSuccess = false;

            try
            {
                using (SQLiteTransaction transaction = _Connection.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(_Connection))
                    {
                        command.CommandText = string.Format(_FormattedGetRowCountFromTableCommand, _TableName);

                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            if (reader != null)
                            {
                                if (reader.Read())
                                {
                                    isSuccess = reader.GetInt32(0) > 0;
                                }
                            }
                        }
                    }
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Logger.Error(ex, "SQLite HasRowsInTable Failed.");
            }

            return isSuccess;
        }

        /// <summary>
        /// These properties are public and settable: changing _TableName later redirects all
        /// following commands to that table, while the connection stays on the file it was opened
        /// with.
        /// </summary>
        public string _DatabaseFileFullPath { get; set; }
        public string _TableName { get; set; }
        public string _TableRowStructrue { get; set; }
        #endregion Public Member



        #region Private Member
        /// <summary>
        /// Stores the settings before calling _PrepareDatabase, because that method reads them; its
        /// success flag is discarded.
        /// </summary>
        private void _Initialize(string databaseFileFullPath, string tableName, string tableRowStructure, string passwordkey)
        {
            try
            {
                _DatabaseFileFullPath = databaseFileFullPath;
                _TableName = tableName;
                _TableRowStructrue = tableRowStructure;
                _PasswordKey = passwordkey;

                _PrepareDatabase();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SQLite _Initialize Failed.");
            }
        }

        private void _Cleanup()
        {
            try
            {
                _ReleaseDatabase();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SQLite _Cleanup Failed.");
            }
        }

        /// <summary>
        /// Opens the connection and ensures the table exists, under a lock on this instance;
        /// SetPassword is applied before Open so the connection opens with the passphrase.
        /// </summary>
        private bool _PrepareDatabase()
        {
            bool isSuccess = false;

            lock (this)
            {
                try
                {
                    _Connection = new SQLiteConnection(string.Format(_FormattedConnectionString, _DatabaseFileFullPath));
                    if (!string.IsNullOrEmpty(_PasswordKey))
                    {
                        // The stored key is a lookup name passed to SecureManager, which returns
                        // the passphrase actually used.
                        _Connection.SetPassword(ServiceLocator.Current.GetInstance<SecureManager>().GetSqlitePassPhrase(_PasswordKey));
                    }
                    _Connection.Open();

                    using (SQLiteTransaction transaction = _Connection.BeginTransaction())
                    {
                        using (SQLiteCommand command = new SQLiteCommand(_Connection))
                        {
                            // The transaction is committed even when creation fails, because that
                            // failure is returned as false rather than thrown.
                            isSuccess = _CreateTableIfNotAvailable(command);
                        }
                        transaction.Commit();
                    }
                }
                catch (Exception ex)
                {
                    isSuccess = false;
                    Logger.Error(ex, "SQLite _PrepareDatabase Failed.");
                }
            }

            return isSuccess;
        }

        /// <summary>
        /// Nulling the connection lets a repeated Dispose skip this block.
        /// </summary>
        private void _ReleaseDatabase()
        {
            try
            {
                if (_Connection != null)
                {
                    _Connection.Close();
                    _Connection.Dispose();
                    _Connection = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SQLite _ReleaseDatabase Failed.");
            }
        }

        /// <summary>
        /// Creates the table only when the existence check fails, then checks again so the result
        /// reflects the table's actual state. It overwrites command.CommandText, so the previous
        /// command text is lost.
        /// </summary>
        private bool _CreateTableIfNotAvailable(SQLiteCommand command)
        {
            bool isSuccess = false;

            try
            {
                if (!_IsTableExistent(command))
                {
                    command.CommandText = string.Format(_FormattedCreateTableCommand, _TableName, _TableRowStructrue);

                    command.ExecuteNonQuery();
                }

                isSuccess = _IsTableExistent(command);
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Logger.Error(ex, "SQLite _CreateTableIfNotAvailable Failed.");
            }

            return isSuccess;
        }

        /// <summary>
        /// Treats a successful SELECT COUNT(*) as proof that the table exists. On a missing table
        /// ExecuteReader throws, which is logged and returned as false, so a first run logs one
        /// error before the table is created.
        /// </summary>
        private bool _IsTableExistent(SQLiteCommand command)
        {
            bool isSuccess = false;

            try
            {
                command.CommandText = string.Format(_FormattedGetRowCountFromTableCommand, _TableName);

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    isSuccess = reader != null;
                }
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Logger.Error(ex, "SQLite _IsTableExistent Failed.");
            }

            return isSuccess;
        }

        private SQLiteConnection _Connection { get; set; }
        private string _PasswordKey;
        #endregion Private Member



        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared only by GetInstance calls with isSingleton true; Dispose does not clear it.
        /// </summary>
        private static SqliteWrapper _defaultSQLiteDatabaseHelper = null;
    }
}
