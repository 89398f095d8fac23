/*
 * Wraps one SQLite database file under the local application data folder, holding a "history"
 * table of transfer records and a "batlog" table of batch log entries. The history table uses
 * generic int_fieldN/text_fieldN column names, and the named constants give each one its meaning.
 * Every operation opens its own connection from the stored connection string. Writes go through
 * ExecuteNonQuery, which runs each statement in its own transaction under a shared lock, while
 * ExecuteReader hands back a reader that closes its connection when disposed. Callers reach the
 * single object through Instance, create the tables first, and use ReadTransfer and ReadBatchLog
 * to turn the current reader row into domain objects.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;

namespace FenbeRia
{
    /// <summary>
    /// Only one object of this class exists: the private constructor is called once, by the static
    /// field at the end, and everything else goes through Instance.
    /// </summary>
    public class SQLiteDBHelper
    {
        //transfer table fields
        private const string COLUMN_STATUS = "int_field1";
        /// <summary>
        /// The SQL constants below use the raw column names rather than these constants, so
        /// renaming a mapping here means editing those strings as well.
        /// </summary>
        private const string COLUMN_FILE_TIME = "int_field2";
        private const string COLUMN_SEND_RECV = "int_field3";
        private const string COLUMN_FILE_SIZE = "int_field4";
        private const string COLUMN_BYTE_TRANSFERED = "int_field5";
        private const string COLUMN_FILE_PATH = "text_field1";
        private const string COLUMN_FILE_TITLE = "text_field2";
        private const string COLUMN_REMOTE_DEVICE = "text_field3";
        private const string COLUMN_REMOTE_NICK = "text_field4";
        private const string COLUMN_FILE_URL = "text_field5";

        private const string COLUMN_OWNER_DEVICE = "text_field6";
        private const string COLUMN_KEY = "text_field7";
        private const string COLUMN_LKEY = "text_field8";
        /// <summary>
        /// COLUMN_MD5, COLUMN_HMD5 and COLUMN_BACKUPNAME become columns through textFields, but
        /// INSERT_TRANSFER never sets them, so new rows leave them null.
        /// </summary>
        private const string COLUMN_MD5 = "text_field9";
        private const string COLUMN_HMD5 = "text_field10";
        private const string COLUMN_THUMB_URL = "text_field11";
        /// <summary>
        /// Although declared out of order here, text_field14 is listed last in textFields, so the
        /// created table still has its text columns in numeric order.
        /// </summary>
        private const string COLUMN_BACKUPNAME = "text_field14";
        private const string COLUMN_LOCAL_THUMB = "text_field12";
        private const string COLUMN_IS_DIR = "int_field6";
        private const string COLUMN_FILE_SEQ = "int_field7";
        private const string COLUMN_FILE_BYTE_TRANSFERED = "int_field8";
        private const string COLUMN_TAG = "int_field9";
        private const string COLUMN_BATCH_CAT = "text_field13";
        private const string COLUMN_BATCH_TOTAL = "int_field10";

        //batch log fields
        private const string DB_BATLOG_TABLE = "batlog";


        /// <summary>
        /// Stays empty until the constructor builds it from the final file path, and every
        /// connection in the class is created from it.
        /// </summary>
        private string connectionString = string.Empty;
        /// <summary>
        /// Starts as the application data folder. The constructor extends it to the full .db3 file
        /// path, which CreateTransHistoryTable later checks with File.Exists.
        /// </summary>
        private string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// Held only around command execution inside ExecuteNonQuery. Reads and scalar queries run
        /// without it.
        /// </summary>
        private object sqlLock = new object();   

        /// <summary>
        /// Fourteen INTEGER columns: the ten named ones plus int_field11 to int_field14, which have
        /// no constant. The array order is the column order used by both table-creation methods.
        /// </summary>
        private static string[] intFileds = {COLUMN_STATUS,COLUMN_FILE_TIME,COLUMN_SEND_RECV,COLUMN_FILE_SIZE,COLUMN_BYTE_TRANSFERED,
                                              COLUMN_IS_DIR,COLUMN_FILE_SEQ,COLUMN_FILE_BYTE_TRANSFERED,COLUMN_TAG,COLUMN_BATCH_TOTAL,
                                              "int_field11","int_field12","int_field13","int_field14"};
        /// <summary>
        /// Fourteen TEXT columns, appended after the integer ones in this order when the history
        /// table is created.
        /// </summary>
        private static string[] textFields = {COLUMN_FILE_PATH,COLUMN_FILE_TITLE,COLUMN_REMOTE_DEVICE,COLUMN_REMOTE_NICK,COLUMN_FILE_URL,
                                            COLUMN_OWNER_DEVICE,COLUMN_KEY,COLUMN_LKEY,COLUMN_MD5,COLUMN_HMD5,
                                            COLUMN_THUMB_URL,COLUMN_LOCAL_THUMB,COLUMN_BATCH_CAT,COLUMN_BACKUPNAME };


        /// <summary>
        /// Because cid is declared PRIMARY KEY ON CONFLICT REPLACE, inserting a cid that already
        /// exists replaces the old row instead of failing.
        /// </summary>
        public const string INSERT_BATCHLOG =
            "INSERT INTO batlog (cid,path,title,msg,pos,json,md5) values(@cid,@path,@title,@msg,@pos,@json,@md5)";

        /// <summary>
        /// Binds 20 of the history columns. The id column is left to AUTOINCREMENT, and
        /// text_field2, 9, 10, 14 and int_field11 to 14 are not set.
        /// </summary>
        public const string INSERT_TRANSFER =
            "INSERT INTO history (text_field1,int_field4,int_field5,text_field4,text_field3,text_field6,int_field2,int_field3,text_field5,text_field11,text_field7,text_field8,int_field1,int_field6,int_field7,int_field8,int_field9,text_field13,int_field10,text_field12) values(@text_field1,@int_field4,@int_field5,@text_field4,@text_field3,@text_field6,@int_field2,@int_field3,@text_field5,@text_field11,@text_field7,@text_field8,@int_field1,@int_field6,@int_field7,@int_field8,@int_field9,@text_field13,@int_field10,@text_field12)";

        /// <summary>
        /// Only the path, total and transferred bytes, status, sequence, bytes-in-directory and key
        /// are rewritten. The row is matched by id, so an item with an id that is not in the table
        /// changes nothing.
        /// </summary>
        public const string UPDATE_TRANSFER =
            "UPDATE history set text_field1=@text_field1,int_field4=@int_field4,int_field5=@int_field5,int_field1=@int_field1,int_field7=@int_field7,int_field8=@int_field8,text_field7=@text_field7 where id=@id";

        /// <summary>
        /// Sorts by start time in milliseconds, newest first.
        /// </summary>
        public const string SELECT_ALL_TRANSFER =
            "select * from history order by int_field2 desc";

        /// <summary>
        /// Asks SQLite's catalog how many tables have the bound name, which is 1 when the table
        /// exists and 0 otherwise.
        /// </summary>
        public const string QUERY_TABLE_COUNT =
            "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' and name = @name";

        /// <summary>
        /// Private constructor, so all access goes through Instance. It creates each missing folder
        /// level, then points the connection at raltero.db3 in the deepest one. SQLite creates the
        /// file itself on the first Open.
        /// </summary>
        private SQLiteDBHelper()
        {
            // The separators are hard-coded backslashes, so the resulting path has Windows form.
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
            path += "\\raltero.db3";
            connectionString = "Data Source=" + path;
        }

        /// <summary>
        /// Creates batlog without checking whether it already exists. On an existing table the
        /// CREATE fails, and the exception from ExecuteNonQuery reaches the caller.
        /// </summary>
        public void CreatBatchLogTable()
        {
            string create_table = "CREATE TABLE batlog(cid INTEGER PRIMARY KEY ON CONFLICT REPLACE, path TEXT, title TEXT, msg TEXT, pos INTEGER DEFAULT 0, json TEXT, md5 TEXT)";
            Logger.Instance.Info(create_table);
            ExecuteNonQuery(create_table,null);  
        }

        /// <summary>
        /// ExecuteScalarToInt turns any query error into 0, so a failed lookup is reported here as
        /// "table missing" rather than as an exception.
        /// </summary>
        public bool isTableExist(string tableName)
        {
            SQLiteParameter[] parmeters = {new SQLiteParameter("@name",tableName) };
            string selectsql = QUERY_TABLE_COUNT;
            int n = ExecuteScalarToInt(selectsql, parmeters);

             if(n == 1)
             {
                 return true;
             }
             return false;
        }

        /// <summary>
        /// Skips the catalog query when the database file is not on disk yet, since the table
        /// cannot exist there. Otherwise it queries sqlite_master, and creates the table only when
        /// it is absent.
        /// </summary>
        public void CreateTransHistoryTable()
        {
            bool needCreate = false;
            if (!File.Exists(path))
            {
                needCreate = true;
            }
            else
            {
                needCreate = !isTableExist("history");
            }

            if (needCreate)
            {
                // Concatenated, the result reads "CREATE TABLE [history] ( [id] INTEGER NOT NULL
                // PRIMARY KEY AUTOINCREMENT,[int_field1] INTEGER,...,[text_field14] TEXT )".
                string create_table = "CREATE TABLE [history] ( [id] INTEGER  NOT NULL PRIMARY KEY AUTOINCREMENT";

                foreach (string field in intFileds)
                {
                    create_table += ",[" + field + "] INTEGER";
                }

                foreach (string field in textFields)
                {
                    create_table += ",[" + field + "] TEXT ";
                }
                create_table += ")";

                Logger.Instance.Info(create_table);
                ExecuteNonQuery(create_table, null);//创建表格
            }
        }

        /// <summary>
        /// The item's size is stored in the pos column. Any database error is logged and swallowed,
        /// so the caller gets no sign that the insert failed.
        /// </summary>
        public void InsetBatchLog(BatchLogDbHelper.BatchLogItem item) 
        {
            string insertsql = INSERT_BATCHLOG;
            SQLiteParameter[] parmeters = { 
                                              new SQLiteParameter("@cid", item.cid), 
                                              new SQLiteParameter("@path", item.path),
                                              new SQLiteParameter("@title", item.title),
                                              new SQLiteParameter("@msg", item.msg),
                                              new SQLiteParameter("@pos",item.size),
                                              new SQLiteParameter("@json",item.json),
                                              new SQLiteParameter("@md5",item.md5)
                                          };

            try
            {
                ExecuteNonQuery(insertsql, parmeters);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e.Message);
            }

        }

        //return the id of inserted line
        public long InsertTransfer(DmTransferHistory item)
        {
            string insertsql = INSERT_TRANSFER;
            //set start time
            long nCurrentTime = Utilities.CurrentTimeMillis();
            // The caller's StartTime is overwritten with the current time in milliseconds. The
            // same value is written to int_field2 and used afterwards to find the new row again.
            item.StartTime = nCurrentTime;

            // The enum goes through int before widening to long, so the bound parameter is a
            // 64-bit integer.
            long transType = (int)item.TransType;

            SQLiteParameter[] parmeters = { new SQLiteParameter("@text_field1", item.TargetPath), 
                                              new SQLiteParameter("@int_field4", item.TotalBytes), 
                                              new SQLiteParameter("@int_field5", item.TransferBytes),
                                              new SQLiteParameter("@text_field4", item.RemoteNick),
                                              new SQLiteParameter("@text_field3", item.RemoteDeviceId),
                                              new SQLiteParameter("@text_field6", item.OwnerDeviceId),
                                              new SQLiteParameter("@int_field2", nCurrentTime),
                                              new SQLiteParameter("@int_field3",transType),
                                              new SQLiteParameter("@text_field7",item.Key),
                                              new SQLiteParameter("@text_field8",item.Lkey),
                                              new SQLiteParameter("@int_field1",item.Status),
                                              new SQLiteParameter("@text_field5",item.FileURL),
                                              new SQLiteParameter("@text_field11",item.ThumbUrl),
                                              new SQLiteParameter("@int_field6",item.IsDir),
                                              new SQLiteParameter("@int_field7",item.FileSeqInDir),
                                              new SQLiteParameter("@int_field8",item.FileBytesInDir),
                                              new SQLiteParameter("@int_field9",item.Tag),
                                              new SQLiteParameter("@text_field13",item.BatCat),
                                              new SQLiteParameter("@int_field10",item.BatTotal),
                                              new SQLiteParameter("@text_field12",item.LocalThumbPath)
                                          };

            int n;

            try
            {
                n = ExecuteNonQuery(insertsql, parmeters);
                // Zero affected rows is treated like a failure and reported as -1, without the id
                // lookup.
                if (n <= 0)
                {
                    return -1;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e.Message);
                return -1;
            }

            // The insert ran on a connection that is already closed, so the new id is recovered by
            // start time. Ordering by id descending takes the highest id among rows that share
            // that millisecond.
            string selectsql = "select * from history where int_field2=@int_field2 order by id desc";
            SQLiteParameter[] parmeters2 = { new SQLiteParameter("@int_field2",item.StartTime) };

            // Instance is this same object. Disposing the reader also closes its connection,
            // because ExecuteReader opened it with CloseConnection.
            using (SQLiteDataReader reader = Instance.ExecuteReader(selectsql, parmeters2))
            {
                // Returns from the first row read, storing the id on the item as well. The loop
                // never advances past one row.
                while (reader.Read())
                {
                    try
                    {
                        int idOrdinal = reader.GetOrdinal("id");
                        long id = reader.GetInt64(idOrdinal);
                        item.Id = id;
                        return id;
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Error(e.Message);
                        return -1;
                    }
                }
            }
            // Reached only when no row with that start time came back.
            return -1;
        }

        /// <summary>
        /// Returns true when at least one row matched the id. Zero matches and logged exceptions
        /// both give false.
        /// </summary>
        public bool UpdateTransfer(DmTransferHistory item)
        {
            string sql = UPDATE_TRANSFER;

            SQLiteParameter[] parmeters = { new SQLiteParameter("@text_field1", item.TargetPath), 
                                              new SQLiteParameter("@int_field4", item.TotalBytes), 
                                              new SQLiteParameter("@int_field5", item.TransferBytes),
                                              new SQLiteParameter("@int_field1",(long)item.Status),
                                              new SQLiteParameter("@int_field7",(long)item.FileSeqInDir),
                                              new SQLiteParameter("@int_field8",(long)item.FileBytesInDir),
                                              new SQLiteParameter("@text_field7",item.Key),
                                              new SQLiteParameter("@id",item.Id)};

            try
            {
                int n = ExecuteNonQuery(sql, parmeters);
                if (n > 0)
                    return true;

                return false;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the item's id when a row was deleted and -1 when none matched. Unlike insert and
        /// update, database exceptions are not caught here and reach the caller.
        /// </summary>
        public long DeleteTransfer(DmTransferHistory item)
        {
            string deletesql = "delete from history where id=@id";
            SQLiteParameter[] parmeters = { new SQLiteParameter("@id", item.Id) };
            int n = ExecuteNonQuery(deletesql, parmeters);
            if (n > 0)
            {
                return item.Id;
            }
            return -1;
        }

        /// <summary>
        /// Plain DROP TABLE without IF EXISTS, so it throws when history is absent.
        /// </summary>
        public void DropTransTable()
        {
            string table = "drop table history";
            ExecuteNonQuery(table, null);
        }

        /// <summary>
        /// Builds the same statement as CreateTransHistoryTable but without any existence check, so
        /// it fails if history already exists. It is typically paired with DropTransTable.
        /// </summary>
        public void CreatHistoryTable()
        {
            string table = "CREATE TABLE [history] ( [id] INTEGER  NOT NULL PRIMARY KEY AUTOINCREMENT";

            foreach (string field in intFileds)
            {
                table += ",[" + field + "] INTEGER";
            }

            foreach (string field in textFields)
            {
                table += ",[" + field + "] TEXT ";
            }
            table += ")";

            Logger.Instance.Info(table);
            ExecuteNonQuery(table, null);//创建表格
        }

        /// <summary>
        /// Counts by walking every row that matches the status parameter instead of using COUNT(*).
        /// The result is the number of rows whose int_field1 is not Success.
        /// </summary>
        public Int32 GetNoSuccessTaskCount()
        {
            string selectsql = "select * from history where int_field1<>@int_field1";
            // Binds the Success status as an Int32, which is compared against int_field1 in every
            // row.
            SQLiteParameter[] parmeters = { new SQLiteParameter("@int_field1", (Int32)TransferStatus.Success) };

            Int32 count = 0;
            using (SQLiteDataReader datareader = ExecuteReader(selectsql, parmeters))
            {
                while (datareader.Read())
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Any exception from GetOrdinal or GetString is swallowed, giving "". For example, a
        /// column name not present in the result set reads as the empty string.
        /// </summary>
        private string ReadString(SQLiteDataReader reader, string field)
        {
            string str = "";
            Int32 ordinal = 0;
            try
            {
                ordinal = reader.GetOrdinal(field);
                str = reader.GetString(ordinal);
            }
            catch
            {}

            return str;
                    
        }

        /// <summary>
        /// Same pattern as ReadString, but failures give 0 instead of "".
        /// </summary>
        private long ReadLong(SQLiteDataReader reader, string field)
        {
            long num = 0;
            Int32 ordinal = 0;
            try
            {
                ordinal = reader.GetOrdinal(field);
                num = reader.GetInt64(ordinal);
            }
            catch { }

            return num;

        }

        /// <summary>
        /// Fills only path and size, with size taken from the pos column. The item's other fields
        /// keep the defaults of a new BatchLogItem.
        /// </summary>
        public BatchLogDbHelper.BatchLogItem ReadBatchLog(SQLiteDataReader reader)
        {
            BatchLogDbHelper.BatchLogItem item = new BatchLogDbHelper.BatchLogItem();
            item.path = ReadString(reader, "path");
            item.size = ReadLong(reader, "pos");
            return item;
        }

        /// <summary>
        /// Expects id in column 0, as "select * from history" returns it. That read is not guarded
        /// and throws on a mismatch, while every later field falls back through ReadLong or
        /// ReadString.
        /// </summary>
        public DmTransferHistory ReadTransfer(SQLiteDataReader reader)
        {
            DmTransferHistory item = new DmTransferHistory();
            int lastBackslash = 0;
            item.Id = reader.GetInt64(0);
            item.Tag = ReadLong(reader, COLUMN_TAG);
            long transtype = ReadLong(reader, COLUMN_SEND_RECV);
            item.TransType = (TransferType)transtype;

            item.StartTime = ReadLong(reader, COLUMN_FILE_TIME);
            item.RemoteNick = ReadString(reader, COLUMN_REMOTE_NICK);

            item.RemoteDeviceId = ReadString(reader, COLUMN_REMOTE_DEVICE);
            item.OwnerDeviceId = ReadString(reader, COLUMN_OWNER_DEVICE);
            item.TransferBytes = ReadLong(reader, COLUMN_BYTE_TRANSFERED);
            item.SetTotalBytes(ReadLong(reader, COLUMN_FILE_SIZE));

            item.TargetPath = ReadString(reader, COLUMN_FILE_PATH);

            item.SetStatus((TransferStatus)ReadLong(reader, COLUMN_STATUS));

            item.FileURL = ReadString(reader, COLUMN_FILE_URL);
            item.ThumbUrl = ReadString(reader, COLUMN_THUMB_URL);
            item.Key = ReadString(reader, COLUMN_KEY);
            item.Lkey = ReadString(reader, COLUMN_LKEY);
            item.LocalThumbPath = ReadString(reader, COLUMN_LOCAL_THUMB);
            item.BatCat = ReadString(reader, COLUMN_BATCH_CAT);
            item.BatTotal = (int)ReadLong(reader, COLUMN_BATCH_TOTAL);

            // Rows that are not finished and have Tag 0 take their name from TargetPath after the
            // last backslash. For example, "C:\dl\a.txt" gives "a.txt", and a path with no
            // backslash is kept whole because LastIndexOf returns -1.
            if (item.Status != TransferStatus.Success && item.Tag == 0)
            {
                lastBackslash = item.TargetPath.LastIndexOf("\\");
                item.FileName = item.TargetPath.Substring(lastBackslash + 1);
            }
            else
            {
                // Other rows take the name from Key after turning the platform separator into '/'.
                // For example, "docs/b.pdf" gives "b.pdf", and an empty Key gives "".
                string path = item.Key.Replace(Path.DirectorySeparatorChar, '/');
                item.FileName = path.Substring(path.LastIndexOf('/') + 1);
            }

            // Progress is truncated to an integer percentage. For example, 250 of 1000 bytes gives
            // 25.0, which becomes 25. Successful rows, and rows with TotalBytes 0 or below, show
            // 100, which also avoids dividing by zero.
            if (item.TotalBytes > 0 && item.Status != TransferStatus.Success)
            {
                double percent = (double)item.TransferBytes / (double)item.TotalBytes * 100;
                item.Progress = (Int32)percent;
            }
            else
            {
                item.Progress = 100;
            }

            long isDir = ReadLong(reader, COLUMN_IS_DIR);
            item.IsDir = (int)isDir;
            item.FileSeqInDir = (int)ReadLong(reader, COLUMN_FILE_SEQ);
            item.FileBytesInDir = ReadLong(reader, COLUMN_FILE_BYTE_TRANSFERED);

            return item;
        }

        /// <summary>
        /// Each call opens a fresh connection and its own transaction, and commits only after the
        /// command returns. If the command throws, the transaction is disposed without commit and
        /// the exception propagates. The return value is the count ExecuteNonQuery reports.
        /// </summary>
        public int ExecuteNonQuery(string sql, SQLiteParameter[] parameters)
        {
            int n = 0;

            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            {
                connection.Open();
                using (DbTransaction transaction = connection.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        command.CommandText = sql;
                        if (parameters != null)
                        {
                            command.Parameters.AddRange(parameters);
                        }

                        // Only execution is serialized; opening the connection and beginning the
                        // transaction happen outside the lock.
                        lock (sqlLock)
                        {
                            n = command.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
            }
                
            
            return n;

        }

        /// <summary>
        /// The connection stays open after this method returns and closes only when the returned
        /// reader is closed or disposed. Callers therefore wrap the reader in using.
        /// </summary>
        public SQLiteDataReader ExecuteReader(string sql, SQLiteParameter[] parameters)
        {
            SQLiteConnection connection = new SQLiteConnection(connectionString);
            SQLiteCommand command = new SQLiteCommand(sql, connection);
            if (parameters != null)
            {
                command.Parameters.AddRange(parameters);
            }
            connection.Open();

            return command.ExecuteReader(CommandBehavior.CloseConnection);

        }

        /// <summary>
        /// Returns 0 both on any exception, which is logged with its stack trace, and when the
        /// scalar is null, since Convert.ToInt32 maps null to 0. The finally block closes the
        /// connection in every case.
        /// </summary>
        public int ExecuteScalarToInt(string sql, SQLiteParameter[] parameters)
		{
			SQLiteConnection cnn = new SQLiteConnection(connectionString);
			SQLiteCommand cmd = new SQLiteCommand(sql, cnn);
			int n = 0;
			try
			{
				cnn.Open();
				if (parameters != null)
				{
					cmd.Parameters.AddRange(parameters);
				}
                object scalar = cmd.ExecuteScalar();
                // COUNT(*) comes back as a 64-bit value, and this narrows it to int. A value
                // outside the int range would throw and be logged, giving 0.
                n = Convert.ToInt32(scalar);
			}
			catch (System.Exception e)
			{
				Logger.Instance.Error(e.Message + e.StackTrace);
			}
            finally
            {
                cnn.Close();
            }
			return n;
		}

        /// <summary>
        /// No explicit Open here, because the data adapter's Fill opens and closes a closed
        /// connection itself. The returned DataTable is disconnected, so it stays usable after the
        /// connection is disposed.
        /// </summary>
        public DataTable ExecuteDataTable(string sql, SQLiteParameter[] parameters)
        {

            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            {

                using (SQLiteCommand command = new SQLiteCommand(sql, connection))
                {
                    if (parameters != null)
                    {
                        command.Parameters.AddRange(parameters);
                    }

                    SQLiteDataAdapter adapter = new SQLiteDataAdapter(command);
                    DataTable data = new DataTable();
                    adapter.Fill(data);

                    return data;
                }
            }
            
        }

        /// <summary>
        /// Returns the raw first column of the first row, with no conversion and no exception
        /// handling.
        /// </summary>
        public object ExecuteScalar(string sql, SQLiteParameter[] parameters)
        {
            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            {
                using (SQLiteCommand command = new SQLiteCommand(sql, connection))
                {
                    if (parameters != null)
                    {
                        command.Parameters.AddRange(parameters);
                    }

                    connection.Open();
                    return command.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Returns the provider's "TABLES" metadata collection, one row per table in the database
        /// file.
        /// </summary>
        public DataTable GetSchema()
        {
            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            {
                connection.Open();
                DataTable data = connection.GetSchema("TABLES");
                connection.Close();

                return data;
            }
        }

        /// <summary>
        /// Matches every batlog row whose cid divided by CID_MULTIPLE equals id. The values are
        /// formatted directly into the SQL text instead of being bound. A row that fails to convert
        /// is logged and skipped, so the list can be shorter than the number of matching rows.
        /// </summary>
        public List<BatchLogDbHelper.BatchLogItem> GetBatchLogItem(long id, int seq)
        {
            string selectSql = "select * from batlog where cid/{0}={1}";
            string finalSql = string.Format(selectSql, BatchLogDbHelper.CID_MULTIPLE, id);
            List<BatchLogDbHelper.BatchLogItem> batchLogItemList = new List<BatchLogDbHelper.BatchLogItem>();
            using (SQLiteDataReader reader = Instance.ExecuteReader(finalSql, null))
            {
                while (reader.Read())
                {
                    try
                    {
                        BatchLogDbHelper.BatchLogItem item = Instance.ReadBatchLog(reader);
                        batchLogItemList.Add(item);
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Error("Failed to load batch log" + e.Message);
                    }
                }
            }

            return batchLogItemList;

        }
        /// <summary>
        /// Static initialization runs the constructor once, so the folders are created before the
        /// first member of the class is used.
        /// </summary>
        private static readonly SQLiteDBHelper instance = new SQLiteDBHelper();
        public static SQLiteDBHelper Instance
        {
            get
            {
                return instance;
            }
        }
    }
}
