/*
 * Stores certificate users (ID, numeric type, PIN) in a SQLite table through the shared UserDb
 * instance. Each public operation builds its SQL from the column constants with string.Format,
 * binds values as parameters named "@" plus the column name, and passes both to UserDb. Add is the
 * write entry point: it checks whether the (ID, type) pair exists, then updates the PIN or inserts
 * a new row. Get and GetAll read rows back through UserDb.QueryCertUser, and Get turns anything
 * but exactly one match into null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;

namespace DravoTix {
    class UserManager : IUserManager {
        /// <summary>
        /// Column names used to build every SQL string, plus zero-based indices that follow the
        /// column order of the CREATE TABLE statement, which is also the order SELECT * returns
        /// them in.
        /// </summary>
        private struct CERT_USER_TABLE {
            public const String COL_ID = "ID";
            public const String COL_TYPE = "USER_TYPE";
            public const String COL_PIN = "PIN";

            public const int N_COL_ID = 0;
            public const int N_COL_TYPE = 1;
            public const int N_COL_PIN = 2;
        };

        protected const string TABLE_NAME = "CERT_USER";

        public UserManager (String host_id) {
            // A failed table creation is only logged; construction still completes.
            if(!UserDb.Instance.CreateTable(TABLE_NAME, this.CreateTableStr())) {
                FenbeRia.Logger.Instance.Error("CERT_USER created failed");
            }
        }

        protected String CreateTableStr() {
            // ID is UNIQUE, so one ID can hold only one row whatever its type, and SQLite rejects
            // an insert of an existing ID with another type.
            String sql = "CREATE TABLE {0} ({1} TEXT NOT NULL UNIQUE,{2} INT,{3} TEXT)";
            return string.Format(sql, TABLE_NAME,
                                                 CERT_USER_TABLE.COL_ID, CERT_USER_TABLE.COL_TYPE, CERT_USER_TABLE.COL_PIN);
        }

        protected String InsertStr() {
            // Yields "INSERT INTO CERT_USER (ID,USER_TYPE,PIN) VALUES(@ID,@USER_TYPE,@PIN)"; the
            // placeholder names must match the "@"+column names given to SQLiteParameter in
            // Insert.
            String sql = "INSERT INTO {0} ({1},{2},{3}) VALUES(@{1},@{2},@{3})";
            return string.Format(sql, TABLE_NAME,
                                                 CERT_USER_TABLE.COL_ID, CERT_USER_TABLE.COL_TYPE, CERT_USER_TABLE.COL_PIN);
        }

        protected String QueryStr() {
            String sql = "SELECT * FROM {0} WHERE {1} = @{1}";
            return string.Format(sql, TABLE_NAME,
                                            CERT_USER_TABLE.COL_ID);
        }

        protected String GetAllStr() {
            String sql = "SELECT * FROM {0}";
            return string.Format(sql, TABLE_NAME);
        }

        protected String UpdateStr() {
            // Changes only the PIN of the row whose ID and type both match; a row with the same ID
            // but another type is left alone.
            String sql = "UPDATE {0} SET {1} = @{1} WHERE {2} = @{2} and {3} = @{3}";
            return string.Format(sql, TABLE_NAME, CERT_USER_TABLE.COL_PIN, CERT_USER_TABLE.COL_ID, CERT_USER_TABLE.COL_TYPE);
        }

        protected String QueryCountStrWithType() {
            String sql = "SELECT COUNT(*) FROM {0} WHERE {1} = @{1} and {2} = @{2}";
            return string.Format(sql, TABLE_NAME,
                                            CERT_USER_TABLE.COL_ID, CERT_USER_TABLE.COL_TYPE);
        }

        protected String QueryCountStr() {
            String sql = "SELECT COUNT(*) FROM {0} WHERE {1} = @{1}";
            return string.Format(sql, TABLE_NAME,
                                            CERT_USER_TABLE.COL_ID);
        }

        protected String DeleteStr() {
            String sql = "DELETE FROM {0} WHERE {1} = @{1}";
            return string.Format(sql, TABLE_NAME, CERT_USER_TABLE.COL_ID);
        }

        public bool Insert(User user) {
            String sql = this.InsertStr();
            SQLiteParameter[] parameters = new SQLiteParameter[3];
            int result = 0;

            parameters[0] = new SQLiteParameter("@" + CERT_USER_TABLE.COL_ID, user.id);
            // The enum is stored as its integer value in the INT column, so IsExist and Update
            // must bind it the same way for their WHERE clauses to match.
            parameters[1] = new SQLiteParameter("@" + CERT_USER_TABLE.COL_TYPE, (int)user.type);
            parameters[2] = new SQLiteParameter("@" + CERT_USER_TABLE.COL_PIN, user.pin);

            result = UserDb.Instance.ExecuteNonQuery(sql, parameters);

            // Success means exactly one row was written; any other count from ExecuteNonQuery
            // returns false.
            if(result == 1) {
                return true;
            }

            return false;
        }

        protected User[] GetUser(String id) {
            String sql = this.QueryStr();

            SQLiteParameter[] parameters = new SQLiteParameter[1];
            parameters[0] = new SQLiteParameter("@" + CERT_USER_TABLE.COL_ID, id);

            // With ID unique, the list holds zero or one user.
            List<User> users = UserDb.Instance.QueryCertUser(sql, parameters);
            return users.ToArray();
        }

        public User[] GetAll() {
            String sql = this.GetAllStr();

            List<User> users = UserDb.Instance.QueryCertUser(sql, null);
            return users.ToArray();
        }

        public bool Update(User user) {
            String sql = this.UpdateStr();
            SQLiteParameter[] parameters = new SQLiteParameter[3];

            int result = 0;

            parameters[0] = new SQLiteParameter("@" + CERT_USER_TABLE.COL_PIN, user.pin);
            parameters[1] = new SQLiteParameter("@" + CERT_USER_TABLE.COL_ID, user.id);
            parameters[2] = new SQLiteParameter("@" + CERT_USER_TABLE.COL_TYPE, (int)user.type);
            result = UserDb.Instance.ExecuteNonQuery(sql, parameters);

            if(result == 1) {
                return true;
            }

            return false;
        }

        public bool IsExist(string id, UserType type) {
            int count = 0;
            String sql = QueryCountStrWithType();
            SQLiteParameter[] parameters = new SQLiteParameter[2];
            parameters[0] = new SQLiteParameter("@" + CERT_USER_TABLE.COL_ID, id);
            parameters[1] = new SQLiteParameter("@" + CERT_USER_TABLE.COL_TYPE, (int)type);

            count = UserDb.Instance.ExecuteScalarToInt(sql, parameters);
            return count > 0;
        }

        public bool IsExist(string id) {
            int count = 0;
            String sql = QueryCountStr();
            SQLiteParameter[] parameters = new SQLiteParameter[1];
            parameters[0] = new SQLiteParameter("@" + CERT_USER_TABLE.COL_ID, id);

            count = UserDb.Instance.ExecuteScalarToInt(sql, parameters);
            return count > 0;
        }

        public bool Delete(string id) {
            String sql = this.DeleteStr();
            SQLiteParameter[] parameters = new SQLiteParameter[1];
            int count = 0;
            parameters[0] = new SQLiteParameter("@" + CERT_USER_TABLE.COL_ID, id);
            count = UserDb.Instance.ExecuteNonQuery(sql, parameters);
            // Because ID is unique the delete removes at most one row, so true means the ID was
            // present and is now gone.
            if(count == 1) {
                return true;
            }

            return false;
        }

        public Boolean Add(string id, UserType type, string pin) {
            User user = new User();
            user.id = id;
            user.pin = pin;
            user.type = type;
            this.IsExist(user.id, user.type);

            // Works as an upsert keyed on (ID, type): an existing pair gets its PIN replaced,
            // otherwise a new row is inserted, and the result is whatever Update or Insert
            // reports.
            if(this.IsExist(user.id, user.type)) {
                return this.Update(user);
            } else {
                return this.Insert(user);
            }
        }

        public User Get(string id) {
            User[] users = this.GetUser(id);

            // No match and several matches both return null; only the several-match case is
            // logged, so callers cannot tell them apart from the result.
            if(users.Length == 1) {
                return users[0];
            } else if(users.Length > 1) {
                FenbeRia.Logger.Instance.Error("more than one record with one id: " + id);
                return null;
            } else {
                return null;
            }
        }
    }
};
