/*
 * Keeps a local SQLite history of backed-up files in backup.db3 under the local application data
 * folder. A single instance creates the folders and the history table on first use. Rows use a
 * generic schema of numbered int and text columns, and the COLUMN_ constants give the columns in
 * use their meaning: device id, file name, local path, file type, media id, size and time.
 * Lookups, inserts and deletes all go through ExecuteNonQuery and ExecuteReader, which open a
 * fresh connection for each call. ReadBackupItem turns rows into DmBackupItem objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SQLite;
using System.IO;

namespace FenbeRia.BackupManager
{
    public class DmBackupData
    {
        /// <summary>
        /// Column names for the generic schema. CreatBackupHistoryTable appends them in this order
        /// after id, so id stays column 0, which ReadBackupItem depends on.
        /// </summary>
        private static string[] intFileds = new string[] { "int_field1", "int_field2", "int_field3", "int_field4", "int_field5", "int_field6" };

        private static string[] textFields = new string[] { "text_field1", "text_field2", "text_field3", "text_field4", "text_field5", "text_field6", "text_field7", "text_field8" };

        public const string COLUMN_DEVICE_ID = "text_field1";
        public const string COLUMN_FILE_NAME = "text_field2";
        public const string COLUMN_LOCAL_PATH = "text_field3";
        public const string COLUMN_FILE_TYPE = "text_field4";
        public const string COLUMN_MEDIA_ID = "text_field5";

        /// <summary>
        /// Size and time are stored as 64-bit integers and read back with ReadLong, which yields 0
        /// when a value is missing or cannot be read.
        /// </summary>
        public const string COLUMN_FILE_SIZE = "int_field2";
        public const string COLUMN_TIME_STAMP = "int_field3";

        // 有关索引创建的字符串
        private const string CREATE_INDEX_ID = "create index index_1 on history(text_field1)";
        private const string CREATE_INDEX_NAME = "create index index_3 on history(text_field2)";
        private const string CREATE_INDEX_KEY = "create index index_2 on history(int_field1)";

        /// <summary>
        /// The named parameters match the column names, so InsertBackupItem binds each DmBackupItem
        /// property under the same name. The id is left to AUTOINCREMENT.
        /// </summary>
        public const string INSERT_BACKUP = "INSERT INTO history (text_field1,text_field2"
            + ",text_field3,text_field4,text_field5"
                + ",int_field2,int_field3)" + " values(@text_field1,@text_field2"
                    + ",@text_field3,@text_field4,@text_field5"
                        + ",@int_field2,@int_field3)";

        string connectionString = string.Empty;
        public static DmBackupData Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Built when the type is first used, so the folder and table setup in the constructor runs
        /// once per process, before any caller gets Instance.
        /// </summary>
        private static readonly DmBackupData instance = new DmBackupData();

        /// <summary>
        /// Starts as the local application data folder. The constructor appends two folder levels
        /// and the file name, so afterwards this holds the full database path that
        /// CreatBackupHistoryTable tests with File.Exists.
        /// </summary>
        string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        private DmBackupData()
        {
            // Each level is created before descending into it, giving
            // LocalApplicationData\PelvaDor\Raltero\backup.db3. The connection string is set
            // before the table check because that check opens a connection.
            path += "\\PelvaDor";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            path += "\\Raltero";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            path += "\\backup.db3";
            connectionString = "Data Source=" + path;
            CreatBackupHistoryTable();
        }

        /// <summary>
        /// Decides whether the history table must be created: always when the database file is
        /// missing, otherwise only when sqlite_master lists no table named history.
        /// </summary>
        public void CreatBackupHistoryTable()
        {
            bool needCreateTable = false;
            if (!File.Exists(path))
            {
                needCreateTable = true;
            }
            else
            {
                using (SQLiteDataReader reader = ExecuteReader("select name from sqlite_master where type='table' and name=@name", new SQLiteParameter[] { new SQLiteParameter("@name", "history") }))
                {
                    needCreateTable = !reader.Read();
                }
            }

            if (needCreateTable)//数据库文件不存在，不管存不存在表，都创建一遍
            {
                // Built as an id INTEGER primary key followed by int_field1 to int_field6 as
                // INTEGER and text_field1 to text_field8 as TEXT, giving 15 columns.
                string sql = "CREATE TABLE if not exists [history] ( [id] INTEGER  NOT NULL PRIMARY KEY AUTOINCREMENT";
                foreach (string intfield in intFileds)
                {
                    sql = sql + ",[" + intfield + "] INTEGER";
                }

                foreach (string textfield in textFields)
                {
                    sql = sql + ",[" + textfield + "] TEXT ";
                }
                sql = sql + ")";

                // Table and index creation share one try block. A failure at any step is only
                // logged at debug level, the steps after it are skipped, and the constructor still
                // completes.
                try
                {
                    Logger.Instance.Info(sql);
                    ExecuteNonQuery(sql, null);

                    ExecuteNonQuery(CREATE_INDEX_ID, null);
                    ExecuteNonQuery(CREATE_INDEX_NAME, null);
                    ExecuteNonQuery(CREATE_INDEX_KEY, null);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Debug(ex.Message);
                }
            }
        }

        /// <summary>
        /// Whether the target file has been backuped to the path
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="key">Media id or other identifier</param>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool IsBackupItemExist(string deviceId, string key, out DmBackupItem item)
        {
            // Scans the rows for this device and media id from the highest id down and returns
            // true at the first row whose Status is BackupComplete; item then holds that row. If
            // no row qualifies, item holds the last row read, or null if there were none. A read
            // error returns false.
            string COMM_BACKUP = "select * from history where text_field1=@text_field1 and text_field5=@text_field5 order by id desc";
            SQLiteParameter[] paras = new SQLiteParameter[2]{
                       new SQLiteParameter("@text_field1",deviceId),
                       new SQLiteParameter("@text_field5", key),
                };
            item = null;
            using (SQLiteDataReader reader = ExecuteReader(COMM_BACKUP, paras))
            {
                while (reader.Read())
                {
                    try
                    {
                        item = ReadBackupItem(reader);
                        if (item != null && item.Status == BackupFileStatus.BackupComplete)
                        {
                            Logger.Instance.Debug("Backup record is exist");
                            return true;
                        }
                    }
                    catch
                    {
                        Logger.Instance.Debug("IsBackupItemExist error");
                        return false;
                    }
                }
            }
            return false;
        }

        public List<string> GetAllData(string deviceId)
        {
            List<string> alldata = new List<string>();

            // Returns the file names of every row for the device, newest first. Duplicates are
            // kept, and a row whose name cannot be read as a string adds an empty string instead
            // of being skipped.
            string COMM_BACKUP = "select text_field2 from history where text_field1=@text_field1 order by id desc";
            SQLiteParameter[] paras = new SQLiteParameter[1]{
                       new SQLiteParameter("@text_field1",deviceId),
                };

            // This string is only written to the log. The query actually run is COMM_BACKUP with
            // the bound parameters.
            string sql = "select text_field2 from history where text_field1=@" + deviceId + " order by id desc";
            Logger.Instance.Debug(sql);
            using (SQLiteDataReader reader = ExecuteReader(COMM_BACKUP, paras))
            {
                while (reader.Read())
                {
                    try
                    {
                        string name = string.Empty;
                        int iTempIndex = 0;
                        try
                        {
                            iTempIndex = reader.GetOrdinal(DmBackupData.COLUMN_FILE_NAME);
                            name = reader.GetString(iTempIndex);
                        }
                        catch
                        {
                        }
                        
                        alldata.Add(name);
                    }
                    catch
                    {

                    }
                }
            }

            return alldata;
        }

        /// <summary>
        /// Whether the target file has been backuped to the path
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="fileId"></param>
        /// <returns></returns>
        public bool IsBackupItemExist(string deviceId, string fileId)
        {
            // Unlike the media-id overload, any row matching the device id and file name counts,
            // whatever its status, and no item is returned.
            string COMM_BACKUP = "select * from history where text_field1=@text_field1 and text_field2=@text_field2 order by id desc";
            SQLiteParameter[] paras = new SQLiteParameter[2]{
                       new SQLiteParameter("@text_field1",deviceId),
                       new SQLiteParameter("@text_field2", fileId),
                };
            DmBackupItem existItem = null;

            string sql = "select * from history where text_field1=@" + deviceId + " and text_field2=@" + fileId + " order by id desc";
            Logger.Instance.Debug(sql);
            using (SQLiteDataReader reader = ExecuteReader(COMM_BACKUP, paras))
            {
                while (reader.Read())
                {
                    try
                    {
                        existItem = ReadBackupItem(reader);
                        if (existItem != null)
                        {
                            Logger.Instance.Debug("Backup record is exist");       
                            return true;
                        }
                    }
                    catch
                    {
                        Logger.Instance.Debug("IsBackupItemExist error");
                        return false;
                    }
                }
            }
            return false;
        }



        /// <summary>
        /// Writes one row from the item's properties; Id and Status are not stored. Returns 0 when
        /// a row was inserted and -1 when none was or the command threw, never the new row id.
        /// </summary>
        public long InsertBackupItem(DmBackupItem item)
        {
            SQLiteParameter[] paras = new SQLiteParameter[]{
                       new SQLiteParameter("@text_field1",item.RemoteDeviceId),
                       new SQLiteParameter("@text_field2",item.FileName),
                       new SQLiteParameter("@text_field3",item.TargetPath),
                       new SQLiteParameter("@text_field4",item.FileType),
                       new SQLiteParameter("@text_field5", item.MediaId),
                       new SQLiteParameter("@int_field2",item.FileSize),
                       new SQLiteParameter("@int_field3",item.BackupTime),
                };
            try
            {
                int iCount = ExecuteNonQuery(INSERT_BACKUP, paras);
                if (iCount <= 0)
                {
                    Logger.Instance.Error("Insert backup item failed");
                    return -1;
                }
            }
            catch
            {
                Logger.Instance.Error("Insert backup item failed");
                return -1;
            }
            return 0;
        }

        public long DeleteBackupItem(DmBackupItem item)
        {
            // Removes every row with the item's device id and file name, so duplicates all go at
            // once. Returns the item's own Id when at least one row was deleted, otherwise -1.
            // Database exceptions are not caught here.
            string COMM_BACKUP = "delete from history where text_field1=@text_field1 and text_field2=@text_field2";
            string deviceId = item != null ? item.RemoteDeviceId : "";
            string fileId = item != null ? item.FileName : "";
            SQLiteParameter[] paras = new SQLiteParameter[2]{
                       new SQLiteParameter("@text_field1",deviceId),
                       new SQLiteParameter("@text_field2",fileId),
                };

            int iCount = ExecuteNonQuery(COMM_BACKUP, paras);
            if (iCount > 0)
            {
                return item.Id;
            }

            return -1;
        }

        public long DeleteBackupItem(string deviceId, string fileId)
        {
            string COMM_BACKUP = "delete from history where text_field1=@text_field1 and text_field2=@text_field2";

            // Logs the statement and both values before running it. Returns 0 when any row was
            // deleted and -1 when nothing matched.
            var strLog = string.Format("Delete History:  \r\n{0},{1},{2}", COMM_BACKUP, deviceId, fileId);
            Logger.Instance.Debug(strLog);

            SQLiteParameter[] paras = new SQLiteParameter[2]{
                       new SQLiteParameter("@text_field1",deviceId),
                       new SQLiteParameter("@text_field2",fileId),
                };

            int iCount = ExecuteNonQuery(COMM_BACKUP, paras);
            if (iCount > 0)
            {
                return 0;
            }

            return -1;
        }

        /// <summary>
        /// Id is read by position 0, so the reader must come from a query whose first column is id,
        /// as select * on history gives. The other fields are looked up by name, and Status is left
        /// at its default.
        /// </summary>
        public DmBackupItem ReadBackupItem(SQLiteDataReader reader)
        {
            DmBackupItem item = new DmBackupItem()
            {
                Id = reader.GetInt64(0),
                BackupTime = ReadLong(reader, COLUMN_TIME_STAMP),
                MediaId = ReadString(reader, COLUMN_MEDIA_ID),
                FileType = ReadString(reader, COLUMN_FILE_TYPE),
                FileName = ReadString(reader, COLUMN_FILE_NAME),
                RemoteDeviceId = ReadString(reader, COLUMN_DEVICE_ID),
                TargetPath = ReadString(reader, COLUMN_LOCAL_PATH),
                FileSize = ReadLong(reader, COLUMN_FILE_SIZE),
            };
            return item;
        }

        /// <summary>
        /// Returns an empty string instead of failing when the column is absent or its value cannot
        /// be read as text.
        /// </summary>
        private string ReadString(SQLiteDataReader reader, string field)
        {
            string value = string.Empty;
            int iTempIndex = 0;
            try
            {
                iTempIndex = reader.GetOrdinal(field);
                value = reader.GetString(iTempIndex);
            }
            catch
            {
            }
            return value;
        }

        /// <summary>
        /// Same fallback as ReadString, returning 0 for an absent or unreadable column.
        /// </summary>
        private long ReadLong(SQLiteDataReader reader, string field)
        {
            long value = 0;
            int iTempIndex = 0;
            try
            {
                iTempIndex = reader.GetOrdinal(field);
                value = reader.GetInt64(iTempIndex);
            }
            catch
            {
            }
            return value;
        }

        /// <summary>
        /// Runs one statement on its own connection inside a transaction and returns the affected
        /// row count. If the command throws, Commit is never reached, the transaction is disposed
        /// without committing, and the exception passes to the caller.
        /// </summary>
        public int ExecuteNonQuery(string sql, SQLiteParameter[] parameters)
        {
            int result = 0;
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                using (System.Data.Common.DbTransaction trans = conn.BeginTransaction())
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(conn))
                    {
                        cmd.CommandText = sql;
                        if (parameters != null)
                        {
                            cmd.Parameters.AddRange(parameters);
                        }
                        result = cmd.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
            }
            return result;
        }

        /// <summary>
        /// The connection stays open and belongs to the returned reader. CloseConnection makes
        /// disposing the reader close it, so every caller must dispose the reader, as the using
        /// blocks here do.
        /// </summary>
        public SQLiteDataReader ExecuteReader(string sql, SQLiteParameter[] parameters)
        {
            SQLiteConnection conn = new SQLiteConnection(connectionString);
            SQLiteCommand cmd = new SQLiteCommand(sql, conn);
            if (parameters != null)
            {
                cmd.Parameters.AddRange(parameters);
            }
            conn.Open();
            return cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
        }
    }
}
