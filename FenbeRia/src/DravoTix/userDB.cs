/*
 * Singleton access to a local SQLite file under the user's LocalApplicationData folder. The
 * constructor builds the path, creates any missing directories and an empty database file, and
 * each query method opens a new connection, runs one command with optional parameters and closes
 * it in finally. Errors are logged and not thrown: scalars come back as null or 0, non-queries as
 * 0, and reads as the rows gathered before the failure.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SQLite;
using FenbeRia;
// 所有接口方法，如果你要多线程，必须自己处理加锁！否则会有线程异常！

/*
CREATE TABLE [certificate] (
[id] nvarchar(33)  NOT NULL,
[type] INT  NOT NULL,
[pin] nvarchar(33)  NOT NULL,
PRIMARY KEY (id )
);
*/

namespace DravoTix
{
	class UserDb
	{
		// singleton
		static UserDb _instance = new UserDb();
		public static UserDb Instance
		{
			get
			{
				return UserDb._instance;
			}
		}
		string connectionString = String.Empty;
		string dbPath = Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
		protected UserDb()
		{
			// The path is joined with backslashes, the same separator CreateDir splits on.
			dbPath += "\\PelvaDor\\Raltero\\raltero.db3";
			connectionString = "Data Source=" + dbPath;
			InitEnvironment();
		}
		protected static bool CreateDir(string fullFilePath)
		{
			char[] sep = { '\\' };
			string[] segments = null;
			string strPath = "";
			try
			{
				segments = fullFilePath.Split(sep);
				// The last segment is the file name, so the loop stops one short; for C:\a\b\x.db3
				// it checks C:, then C:\a, then C:\a\b, adding a separator after each.
				for (int i = 0; i < segments.Length - 1; i++)
				{
					strPath += segments[i];
					if (!System.IO.Directory.Exists(strPath))
					{
						FenbeRia.Logger.Instance.Info(strPath + " not exists");
						System.IO.Directory.CreateDirectory(strPath);
					}
					else
					{
						FenbeRia.Logger.Instance.Info(strPath + " exists");
					}
					strPath += "\\";
				}
			}
			catch (Exception e)
			{
				FenbeRia.Logger.Instance.Error(e.ToString());
				return false;
			}
			return true;
		}
		protected bool InitEnvironment()
		{
			try
			{
				if (!System.IO.File.Exists(dbPath))
				{
					if (CreateDir(dbPath))
					{
						// Only an empty database file is made here; tables come later from
						// CreateTable.
						SQLiteConnection.CreateFile(dbPath);
					}
				}
			}
			catch (Exception e)
			{
				FenbeRia.Logger.Instance.Info(e.ToString());
				return false;
			}
			return true;
		}
		protected string QueryTableCount()
		{
			return "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' and name = @name";
		}
		public bool IsTableExist(string name)
		{
            int cnt = 0;
			string strCmd = QueryTableCount();
			SQLiteParameter[] paras = new SQLiteParameter[1];
			paras[0] = new SQLiteParameter("@name", name);
			// A failed query yields 0, so an error reads the same as a missing table.
			cnt = Instance.ExecuteScalarToInt(strCmd, paras);
			return cnt == 1;
		}
		/// <summary>
		/// return 0 when error
		/// </summary>
		/// <param name="strCmd"></param>
		/// <param name="paras"></param>
		/// <returns></returns>
		public int ExecuteScalarToInt(string strCmd, SQLiteParameter[] paras)
		{
			object scalar = ExecuteScalar(strCmd, paras);
			try
			{
				// Convert.ToInt32 turns null into 0, so a failed ExecuteScalar and a true count of
				// 0 look alike.
				return System.Convert.ToInt32(scalar);
			}
			catch (Exception e)
			{
				FenbeRia.Logger.Instance.Info(e.ToString());
				return 0;
			}
		}
		/// <summary>
		/// return null when error
		/// use System.Convert.To(type)(obj);
		/// </summary>
		/// <param name="strCmd"></param>
		/// <param name="paras"></param>
		/// <returns></returns>
		public object ExecuteScalar(string strCmd, SQLiteParameter[] paras)
		{
			SQLiteConnection cnn = new SQLiteConnection(connectionString);
			SQLiteCommand cmd = new SQLiteCommand(strCmd, cnn);
            object dbObj = null;
            try
            {
                cnn.Open();

                if (paras != null && paras.Length > 0)
                {
                    cmd.Parameters.AddRange(paras);
                }
                // ExecuteScalar gives the first column of the first row, or null when there are no
                // rows.
                dbObj = cmd.ExecuteScalar();
            }
            catch (Exception e)
            {
                FenbeRia.Logger.Instance.Info(e.ToString());
            }
            finally
            {
                cnn.Close();
            }
			return dbObj;
		}
		/// <summary>
		/// for updae,insert,delete
		/// </summary>
		/// <param name="strCmd">string command</param>
		/// <param name="paras">list of parameters</param>
		/// <returns>number of affected rows, 0 when error</returns>
		public int ExecuteNonQuery(string strCmd, SQLiteParameter[] paras)
		{
			SQLiteConnection cnn = new SQLiteConnection(connectionString);
			SQLiteCommand cmd = new SQLiteCommand(strCmd, cnn);
			int nRet = 0;
			try
			{
				cnn.Open();

				if (paras != null && paras.Length > 0)
				{
					cmd.Parameters.AddRange(paras);
				}
				// For statements such as CREATE TABLE this count is usually 0, which is why
				// CreateTable checks the table afterwards instead of trusting it.
				nRet = cmd.ExecuteNonQuery();
			}
			catch (Exception e)
			{
				FenbeRia.Logger.Instance.Info(e.ToString());
			}
			finally
			{
				cnn.Close();
			}
			return nRet;
		}
		
		public List<DravoTix.User> QueryCertUser(string strCmd,
			SQLiteParameter[] paras)
		{
			SQLiteConnection cnn = new SQLiteConnection(connectionString);
			SQLiteCommand cmd = new SQLiteCommand(strCmd, cnn);
			
            List<DravoTix.User> dbList = new List<User>();
            try
            {
                cnn.Open();

                if (paras != null && paras.Length > 0)
                {
                    cmd.Parameters.AddRange(paras);
                }
                SQLiteDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    //reading record
                    User user = new User();
                    // Columns are read by position, 0 id, 1 type as an int cast to UserType, 2
                    // pin, so the query must select them in that order.
                    user.id = dr.GetString(0);
                    user.type = (UserType)dr.GetInt32(1);
                    user.pin = dr.GetString(2);
                    dbList.Add(user);
                }
                
            }
            catch (Exception e)
            {
                // A failure partway through the read keeps the users already added, so a partial
                // list can be returned.
                FenbeRia.Logger.Instance.Info(e.ToString());
            }
            finally
            {
                cnn.Close();
            }
            dbList.TrimExcess();
			return dbList;
		}
		public bool CreateTable(string name,string cmd)
		{
			if (IsTableExist(name))
			{
				return true;
			}
			//create table here
			Instance.ExecuteNonQuery(cmd, null);
			// Success is judged by checking sqlite_master again, since ExecuteNonQuery swallows
			// its own errors.
			return Instance.IsTableExist(name);
		}
	}
}
