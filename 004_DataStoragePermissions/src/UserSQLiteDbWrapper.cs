/*
 * Builds and runs the SQL for a Users table holding an auto-increment ID and a UserName text
 * column, over a connection supplied by the caller. The column names and all SQL text are fixed
 * once in the static constructor. Each instance creates its parameterised commands lazily on first
 * use and reuses them until Dispose, which disposes only those commands and never the connection.
 * Reads return their results directly, while an insert must affect exactly one row or
 * PermissionSourceCorruptionException is thrown.
 */
namespace DataStorage.Permissions
{
    using System;
    using System.Data;
    using System.Data.SQLite;

    internal class UserSQLiteDbWrapper : IDisposable
    {
        private static readonly String sTableName; 

        /// <summary>
        /// Member values double as column positions in the table and in SELECT * rows, and as
        /// indexes into sColNames and mParameters; FirstCol and LastCol bound the loops over them.
        /// </summary>
        private enum Columns
        {
            ID,
            UserName,
            FirstCol = ID,
            LastCol = UserName,
        }         

        private static readonly String[] sColNames;

        private static readonly String sCreateTableCmdText;
        private static readonly String sCreateIndexCmdText;
        private static readonly String sContainCmdText;
        private static readonly String sInsertCmdText;
        private static readonly String sCountAllCmdText;
        private static readonly String sIsEmptyCmdText;
        private static readonly String sReadAllcmdText;
        private static readonly String sDropTableCmdText;

        /// <summary>
        /// Borrowed connection: it is used to create commands but is never closed or disposed here.
        /// </summary>
        private SQLiteConnection mDbConnection;
        /// <summary>
        /// One parameter per column, indexed by Columns. The same object is added to every command
        /// that binds that column, so setting its Value once prepares whichever of those commands
        /// runs next.
        /// </summary>
        private SQLiteParameter[] mParameters;

        /// <summary>
        /// This and the other cached commands start null and are built on first use by the matching
        /// init helper.
        /// </summary>
        private SQLiteCommand mContainCmd = null;

        private SQLiteCommand mInsertCmd = null; 

        private SQLiteCommand mCountAllCmd = null;

        private SQLiteCommand mIsEmptyCmd = null;

        static UserSQLiteDbWrapper()
        {
            sTableName = "Users";
            // Sized from the enum bounds: 1 - 0 + 1 gives two slots, one for ID and one for
            // UserName.
            sColNames = new String[(int)Columns.LastCol - (int)Columns.FirstCol + 1];
            for (Columns field = Columns.FirstCol; field <= Columns.LastCol; field++)
            {
                sColNames[(int)field] = Enum.GetName(typeof(Columns), field);
            }

            //id is auto increament
            sCreateTableCmdText = string.Format("CREATE TABLE IF NOT EXISTS {0} ({1} INTEGER PRIMARY KEY AUTOINCREMENT, {2} TEXT)",
                                                    sTableName, sColNames[(int)Columns.ID], sColNames[(int)Columns.UserName]);

            // The index takes the column's own name, UserName. With no IF NOT EXISTS, running this
            // while that index already exists makes SQLite raise an error.
            sCreateIndexCmdText = string.Format("CREATE UNIQUE INDEX {0} ON {1}({0})",
                                    sColNames[(int)Columns.UserName], sTableName);

            // LIMIT 1 stops at the first match, since only existence is needed.
            sContainCmdText = string.Format("SELECT 1 FROM {0} WHERE {1}=? LIMIT 1",
                                            sTableName, sColNames[(int)Columns.UserName]);

            sInsertCmdText = string.Format("INSERT INTO {0} ({1}) VALUES (?)",
                                        sTableName, sColNames[(int)Columns.UserName]);

            sCountAllCmdText = string.Format("SELECT COUNT(*) FROM {0}", sTableName);

            //IsEmpty() method call is significantly faster than using COUNT(*) command.
            sIsEmptyCmdText = string.Format("SELECT 1 FROM {0} LIMIT 1", sTableName);

            // Ascending ID returns names in insertion order, the order in which readAllUserNames
            // hands them to UserTable.
            sReadAllcmdText = string.Format("SELECT * FROM {0} ORDER BY {1} ASC",
                                                sTableName, sColNames[(int)Columns.ID]);

            // IF EXISTS lets a rewrite start on a database where the table was never created.
            sDropTableCmdText = string.Format("DROP TABLE IF EXISTS {0}", sTableName);
        }

        public UserSQLiteDbWrapper(SQLiteConnection dbConnection)
        {
            mDbConnection = dbConnection;

            // Two slots match the two Columns entries. Parameter names get an @ prefix, but the
            // SQL uses positional ? placeholders, filled in the order parameters are added to a
            // command.
            mParameters = new SQLiteParameter[2];
            for (Columns field = Columns.FirstCol; field <= Columns.LastCol; field++)
            {
                mParameters[(int)field] = new SQLiteParameter("@" + sColNames[(int)field]);
            }
        }
        #region IDisposable Members

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Internal Disposer
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Only the cached commands are released; the commands made inside createTable,
            // createIndex, dropTable and readAllUserNames are disposed by their own using blocks.
            if (disposing)
            {
                if (mContainCmd != null) { mContainCmd.Dispose(); }
                if (mInsertCmd != null) { mInsertCmd.Dispose(); }
                if (mCountAllCmd != null) { mCountAllCmd.Dispose(); }
                if (mIsEmptyCmd != null) { mIsEmptyCmd.Dispose(); }
            }
        }
        #endregion

        //below methods will only be called once (when create table) 
        //and will be wrapped within a big transaction, 
        //will use ExecuteNonQuery() instead of operating these commands created with mDBConnection directly.
        public void createTable(bool bCreateIndex)
        {
            using (SQLiteCommand cmd = mDbConnection.CreateCommand())
            {
                cmd.CommandText = sCreateTableCmdText;
                cmd.ExecuteNonQuery();
            }

            // Pass false when many rows are about to be inserted and call createIndex afterwards,
            // as writeUserTable does.
            if (bCreateIndex)
            {
                createIndex();
            }
        }

        public void createIndex()
        {
            using (SQLiteCommand cmd = mDbConnection.CreateCommand())
            {
                cmd.CommandText = sCreateIndexCmdText;
                cmd.ExecuteNonQuery();
            }
        }

        public void dropTable()
        {
            using (SQLiteCommand cmd = mDbConnection.CreateCommand())
            {
                cmd.CommandText = sDropTableCmdText;
                cmd.ExecuteNonQuery();
            }           
        }

        public long getSize()
        {
            if (mCountAllCmd == null)
            {
                initCountAllCommand();
            }

            // COUNT(*) comes back as a 64-bit integer, hence the cast to long.
            return (long)mCountAllCmd.ExecuteScalar();
        }

        public bool isEmpty()
        {
            if (mIsEmptyCmd == null)
            {
                initIsEmptyCmd();
            }

            // SingleRow asks for at most one row; any row at all means the table holds data, and a
            // null reader counts as empty.
            using (SQLiteDataReader reader = mIsEmptyCmd.ExecuteReader(CommandBehavior.SingleRow))
            {
                if (reader == null || !reader.HasRows)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks every row in ascending ID order and adds each name to a new UserTable. The id that
        /// addName returns must rise strictly from one row to the next.
        /// </summary>
        public UserTable readAllUserNames()
        {
            UserTable userTable = new UserTable();
            using (SQLiteCommand cmd = mDbConnection.CreateCommand())
            {
                cmd.CommandText = sReadAllcmdText;
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    // Starting at short.MinValue (-32768) lets the first row pass as long as its
                    // id compares above that.
                    UserId prevId = new UserId(short.MinValue);
                    while (reader.Read())
                    {
                        UserName newName = readOneUserName(reader);
                        UserId curId = userTable.addName(newName);
                        // An id not above the previous one is treated as a repeated name. For
                        // example, returned ids 1, 2 and then 2 again make the third row throw,
                        // naming that row's user.
                        if (curId.CompareTo(prevId) <= 0)
                        {
                            throw new PermissionSourceCorruptionException(
                                mDbConnection.DataSource, "Duplicated UserName exists in the db source: " + newName.asString());
                        }
                        prevId = curId;
                    }
                }
            }

            return userTable;
        }

        public bool containUserName(UserName userName)
        {
            if (mContainCmd == null)
            {
                initContainCommand();
            }

            // Sets the shared UserName parameter and runs the cached existence query; HasRows is
            // the whole answer.
            using(SQLiteDataReader reader = executeQueryCommand(userName, mContainCmd))
            {
                return ( (reader != null) && reader.HasRows);
            }
        }

        public void addUserName(UserName userName)
        {
            if (mInsertCmd == null)
            {
                initInsertCommand();
            }

            // Throws PermissionSourceCorruptionException unless exactly one row was inserted.
            executeModificationCommand(userName, mInsertCmd);
        }    

        #region helper methods
        private void initContainCommand()
        {
            mContainCmd = mDbConnection.CreateCommand();
            // Only the UserName parameter is bound; it fills the single ? in the WHERE clause.
            mContainCmd.Parameters.Add(mParameters[(int)Columns.UserName]);

            mContainCmd.CommandText = sContainCmdText;
        }

        private void initInsertCommand()
        {
            mInsertCmd = mDbConnection.CreateCommand();
            mInsertCmd.Parameters.Add(mParameters[(int)Columns.UserName]);
            mInsertCmd.CommandText = sInsertCmdText;
        }

        private void initCountAllCommand()
        {
            mCountAllCmd = mDbConnection.CreateCommand();
            mCountAllCmd.CommandText = sCountAllCmdText;
        }

        private void initIsEmptyCmd()
        {
            mIsEmptyCmd = mDbConnection.CreateCommand();
            mIsEmptyCmd.CommandText = sIsEmptyCmdText;
        }

        private SQLiteDataReader executeQueryCommand(UserName userName, SQLiteCommand cmd)
        {
            // Stores the name's string form on the shared parameter that the passed command holds.
            mParameters[(int)Columns.UserName].Value = userName.asString();
            return cmd.ExecuteReader();
        }

        private void executeModificationCommand(UserName userName, SQLiteCommand cmd)
        {
            mParameters[(int)Columns.UserName].Value = userName.asString();
            // Any count other than one, whether zero or several, is treated as a damaged table.
            if (cmd.ExecuteNonQuery() != 1)
            {
                throw new PermissionSourceCorruptionException(mDbConnection.DataSource);
            }
        }

        private UserName readOneUserName(SQLiteDataReader reader)
        {
            try
            {
                // Position 1 is UserName because SELECT * returns columns in table order, with ID
                // first. Any failure reading or building the name becomes a corruption exception
                // carrying the provider's message.
                return new UserName(reader.GetString((int)Columns.UserName));
            }
            catch(Exception ex)
            {
                throw new PermissionSourceCorruptionException(mDbConnection.DataSource, ex.Message);
            }
        }

        #endregion
    }
}
