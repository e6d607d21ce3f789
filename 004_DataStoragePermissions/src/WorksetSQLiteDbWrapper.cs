/*
 * Builds and runs the SQL for the WorksetPermissions table, whose rows hold an auto-increment ID,
 * a workset GUID and a user id, over a connection supplied by the caller. Column names and all SQL
 * text are fixed once in the static constructor. An instance creates each parameterised command
 * lazily on first use, keeps it for reuse and disposes it in Dispose, leaving the connection
 * alone. Lookups, updates and deletes all select rows by WorksetGuid, and modifications must
 * affect exactly one row or they throw PermissionSourceCorruptionException. Rows are turned back
 * into PermissionRecord objects by column position, which ties readOneRecord to the column order
 * in the CREATE TABLE text.
 */
namespace DataStorage.Permissions
{
    using System;
    using System.Data;
    using System.Data.SQLite;
    using System.Collections.Generic;

    internal class WorksetSQLiteDbWrapper : IDisposable
    {
        private static readonly String sTableName;

        /// <summary>
        /// Member values are column positions and indexes into sColNames and mParameters: ID 0,
        /// WorksetGuid 1, UserId 2. FirstCol and LastCol bound the loops over them.
        /// </summary>
        private enum Columns
        {
            ID,
            WorksetGuid,
            UserId,
                        
            FirstCol = ID,
            LastCol = UserId,
        }

        private static readonly String[] sColNames;

        private static readonly String sCreateTableCmdText;
        private static readonly String sCreateIndexCmdText;
        private static readonly String sReadCmdText;
        private static readonly String sReadAllcmdText;
        private static readonly String sContainCmdText;
        private static readonly String sCountAllCmdText;
        private static readonly String sIsEmptyCmdText;
        private static readonly String sUpdateCmdText;
        private static readonly String sInsertCmdText;
        private static readonly String sDeleteCmdText;
        private static readonly String sDropTableCmdText;

        /// <summary>
        /// Borrowed connection: commands are created on it, but it is never closed or disposed
        /// here.
        /// </summary>
        private SQLiteConnection mDbConnection;
        /// <summary>
        /// Three parameters, one per column by Columns value. Every command that binds a column
        /// holds that same parameter object, so the execute helpers set each value once just before
        /// the command runs.
        /// </summary>
        private SQLiteParameter[] mParameters;

        /// <summary>
        /// This and the other cached commands start null and are built on first use by the matching
        /// init helper.
        /// </summary>
        private SQLiteCommand mReadCmd = null;

        private SQLiteCommand mReadAllCmd = null;

        private SQLiteCommand mContainCmd = null;

        private SQLiteCommand mCountAllCmd = null;

        private SQLiteCommand mIsEmptyCmd = null;

        private SQLiteCommand mUpdateCmd = null;

        private SQLiteCommand mInsertCmd = null;

        private SQLiteCommand mDeleteCmd = null;

        static WorksetSQLiteDbWrapper()
        {
            sTableName = "WorksetPermissions";
            // Length is 2 - 0 + 1 = 3, one name per column.
            sColNames = new String[(int)Columns.LastCol - (int)Columns.FirstCol + 1];
            for (Columns field = Columns.FirstCol; field <= Columns.LastCol; field++)
            {
                sColNames[(int)field] = Enum.GetName(typeof(Columns), field);
            }
            // GetName may answer FirstCol or LastCol for the values they share, so ID and UserId
            // are named here.
            sColNames[(int)Columns.ID] = nameof(Columns.ID);
            sColNames[(int)Columns.UserId] = nameof(Columns.UserId);

            //id is auto increament
            sCreateTableCmdText = string.Format("CREATE TABLE IF NOT EXISTS {0} ({1} INTEGER PRIMARY KEY AUTOINCREMENT, {2} GUID,{3} INTEGER)",
                                                    sTableName, sColNames[(int)Columns.ID], 
                                                    sColNames[(int)Columns.WorksetGuid],
                                                    sColNames[(int)Columns.UserId]);

            // Names the index WorksetGuid after its column. With no IF NOT EXISTS, SQLite raises
            // an error if that index is already present, and UNIQUE makes creation fail when
            // stored GUIDs repeat.
            sCreateIndexCmdText = string.Format("CREATE UNIQUE INDEX {0} ON {1}({0})",
                                    sColNames[(int)Columns.WorksetGuid], sTableName);

            // There is no LIMIT here, so readRecord can see a second matching row and report the
            // table as corrupt.
            sReadCmdText = string.Format("SELECT * FROM {0} WHERE {1}=?", 
                                         sTableName, sColNames[(int)Columns.WorksetGuid]);

            // Ascending ID gives the rows back in insertion order.
            sReadAllcmdText = string.Format("SELECT * FROM {0} ORDER BY {1} ASC",
                                                sTableName, sColNames[(int)Columns.ID]);

            sContainCmdText = string.Format("SELECT 1 FROM {0} WHERE {1}=? LIMIT 1",
                                            sTableName, sColNames[(int)Columns.WorksetGuid]);

            sCountAllCmdText = string.Format("SELECT COUNT(*) FROM {0}", sTableName);

            //IsEmpty() method call is significantly faster than using COUNT(*) command.
            sIsEmptyCmdText = string.Format("SELECT 1 FROM {0} LIMIT 1", sTableName);

            // The placeholders run UserId then WorksetGuid, which is why initUpdateCommand adds
            // its parameters in that order.
            sUpdateCmdText  = string.Format("UPDATE {0} SET {1}=? WHERE {2}=?",
                                            sTableName, sColNames[(int)Columns.UserId],
                                            sColNames[(int)Columns.WorksetGuid]);

            // Here WorksetGuid comes first, matching the order in initInsertCommand.
            sInsertCmdText  = string.Format("INSERT INTO {0} ({1}, {2}) VALUES (?,?)",
                                            sTableName, sColNames[(int)Columns.WorksetGuid], sColNames[(int)Columns.UserId]);

            sDeleteCmdText  = string.Format("DELETE FROM {0} WHERE {1}=?",
                                            sTableName, sColNames[(int)Columns.WorksetGuid]);

            // IF EXISTS lets a full rewrite start even when the table was never created.
            sDropTableCmdText = string.Format("DROP TABLE IF EXISTS {0}", sTableName);
        }

        public WorksetSQLiteDbWrapper(SQLiteConnection dbConnection)
        {
            mDbConnection = dbConnection;

            // Hard-coded to three, the number of Columns entries. Names get an @ prefix, but the
            // SQL binds by ? position.
            mParameters = new SQLiteParameter[3];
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
            if (disposing)
            {
                // Each cached command that was created is released; the connection is not touched.
                if (mReadCmd != null) { mReadCmd.Dispose(); }
                if (mReadAllCmd != null) { mReadAllCmd.Dispose(); }
                if (mContainCmd != null) { mContainCmd.Dispose(); }
                if (mCountAllCmd != null) { mCountAllCmd.Dispose(); }
                if (mIsEmptyCmd != null) { mIsEmptyCmd.Dispose(); }
                if (mUpdateCmd != null) { mUpdateCmd.Dispose(); }
                if (mInsertCmd != null) { mInsertCmd.Dispose(); }
                if (mDeleteCmd != null) { mDeleteCmd.Dispose(); }
            }
        }
        #endregion

        //below three methods will only be called once (when create table) 
        //and will be wrapped within a big transaction, 
        //will use ExecuteNonQuery() instead of operating these commands created with mDBConnection directly.
        public void createTable(bool bCreateIndex)
        {
            using(SQLiteCommand cmd = mDbConnection.CreateCommand())
            {
                cmd.CommandText = sCreateTableCmdText;
                cmd.ExecuteNonQuery();
            }

            // Callers loading many rows pass false and call createIndex after the inserts, as the
            // overwrite path in writeRecords does.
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

        /// <summary>
        /// Dropping the table also drops its WorksetGuid index.
        /// </summary>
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

            // SingleRow asks for at most one row; any row means data exists, and a null reader
            // counts as empty.
            using (SQLiteDataReader reader = mIsEmptyCmd.ExecuteReader(CommandBehavior.SingleRow))
            {
                if ( reader == null || !reader.HasRows)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Appends each row to recCol and returns the count. Rows added before a failing row remain
        /// in recCol.
        /// </summary>
        public int readAllRecords(ICollection<PermissionRecord> recCol)
        {
            if (mReadAllCmd == null)
            {
                initReadAllCommand();
            }

            int numRecords = 0;
            // The read-all command has no parameters, so passing null skips setting the GUID
            // parameter.
            using (SQLiteDataReader reader = executeQueryCommand(null, mReadAllCmd))
            {
                while (reader.Read())
                {
                    PermissionRecord readInRecord = readOneRecord(reader);
                    recCol.Add(readInRecord);
                    numRecords ++;
                }
            }

            return numRecords;
        }

        public bool containRecord(WorksetElementId id)
        {
            if (mContainCmd == null)
            {
                initContainCommand();
            }

            // Sets the shared GUID parameter and runs the existence query; HasRows is the answer.
            using(SQLiteDataReader reader = executeQueryCommand(id, mContainCmd))
            {
                return (reader != null) && reader.HasRows;
            }
        }

        /// <summary>
        /// Returns null when no row matches and the record when exactly one does.
        /// </summary>
        public PermissionRecord readRecord(WorksetElementId id)
        {
            if (mReadCmd == null)
            {
                initReadCommand();
            }

            using (SQLiteDataReader reader = executeQueryCommand(id, mReadCmd))
            {
                if((reader == null) || !reader.HasRows)
                {
                    return null;
                }

                // HasRows was true, so this first Read lands on a row.
                reader.Read();
                PermissionRecord toRetRecord = readOneRecord(reader);

                // A second row for the same workset means the table is corrupt.
                if(reader.Read())
                {
                    throw new PermissionSourceCorruptionException(
                        mDbConnection.DataSource);
                }

                return toRetRecord;
            }
        }

        /// <summary>
        /// Throws a corruption exception unless exactly one row changed, so the GUID must already
        /// be stored; writeRecords checks containRecord first.
        /// </summary>
        public void updateRecord(WorksetElementId id, WorksetPermissionInfo permInfo)
        {
            if (mUpdateCmd == null)
            {
                initUpdateCommand();
            }

            executeModificationCommand(id, permInfo, mUpdateCmd);
        }

        public void insertRecord(WorksetElementId id, WorksetPermissionInfo permInfo)
        {
            if (mInsertCmd == null)
            {
                initInsertCommand();
            }

            executeModificationCommand(id, permInfo, mInsertCmd);
        }

        public void deleteRecord(WorksetElementId id)
        {
            if (mDeleteCmd == null)
            {
                initDeleteCommand();
            }

            // The delete command binds only the GUID, so no permission info is passed.
            executeModificationCommand(id, null, mDeleteCmd);
        }

        #region helper methods

        private void initReadCommand()
        {
            mReadCmd = mDbConnection.CreateCommand();
            // Only the WorksetGuid parameter is bound; it fills the single ? in the WHERE clause.
            mReadCmd.Parameters.Add(mParameters[(int)Columns.WorksetGuid]);

            mReadCmd.CommandText = sReadCmdText;
        }
        private void initReadAllCommand()
        {
            mReadAllCmd = mDbConnection.CreateCommand();

            mReadAllCmd.CommandText = sReadAllcmdText;
        }
        private void initContainCommand()
        {
            mContainCmd = mDbConnection.CreateCommand();
            mContainCmd.Parameters.Add(mParameters[(int)Columns.WorksetGuid]);

            mContainCmd.CommandText = sContainCmdText;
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

        private void initUpdateCommand()
        {
            mUpdateCmd = mDbConnection.CreateCommand();
            // UserId is added first to line up with SET UserId=? WHERE WorksetGuid=?.
            mUpdateCmd.Parameters.Add(mParameters[(int)Columns.UserId]);
            mUpdateCmd.Parameters.Add(mParameters[(int)Columns.WorksetGuid]);

            mUpdateCmd.CommandText = sUpdateCmdText;
        }

        private void initInsertCommand()
        {
            mInsertCmd = mDbConnection.CreateCommand();
            // WorksetGuid first, then UserId, in the column order of the INSERT text.
            mInsertCmd.Parameters.Add(mParameters[(int)Columns.WorksetGuid]);
            mInsertCmd.Parameters.Add(mParameters[(int)Columns.UserId]);
             
            mInsertCmd.CommandText = sInsertCmdText;
        }

        private void initDeleteCommand()
        {
            mDeleteCmd = mDbConnection.CreateCommand();
            mDeleteCmd.Parameters.Add(mParameters[(int)Columns.WorksetGuid]);

            mDeleteCmd.CommandText = sDeleteCmdText;
        }

        private SQLiteDataReader executeQueryCommand(WorksetElementId id, SQLiteCommand cmd)
        {
            // A null id leaves the GUID parameter as it is, which is how the parameterless
            // read-all call uses this helper.
            if (id != null)
            {
                mParameters[(int)Columns.WorksetGuid].Value = id.GUIDValue.GUID;
            }
            return cmd.ExecuteReader();
        }

        private void executeModificationCommand(WorksetElementId id, WorksetPermissionInfo permInfo, SQLiteCommand cmd)
        {
            mParameters[(int)Columns.WorksetGuid].Value = id.GUIDValue.GUID;

            // UserId is set only when permInfo is given; deleteRecord passes null because its
            // command has no UserId placeholder.
            if (permInfo != null)
            {
                // asShort gives the 16-bit form, the same width readOneRecord reads back with
                // GetInt16.
                mParameters[(int)Columns.UserId].Value = permInfo.UserId.asShort();
            }

            // Zero rows, such as an update for a GUID not stored, and more than one row are both
            // treated as corruption.
            if (cmd.ExecuteNonQuery() != 1)
            {
                throw new PermissionSourceCorruptionException(mDbConnection.DataSource);
            }
        }

        private PermissionRecord readOneRecord(SQLiteDataReader reader)
        {
            try
            {
                // Positions 1 and 2 come from Columns, which matches the SELECT * column order ID,
                // WorksetGuid, UserId.
                WorksetElementId id = new WorksetElementId(
                    new GUIDValue(reader.GetGuid((int)Columns.WorksetGuid)));
                WorksetPermissionInfo permInfo = new WorksetPermissionInfo(
                    new UserId(reader.GetInt16((int)Columns.UserId)));

                return new PermissionRecord(id, permInfo);
            }
            catch (Exception ex)
            {
                // Any read or conversion failure on the row becomes a corruption exception
                // carrying the original message.
                throw new PermissionSourceCorruptionException(mDbConnection.Database, ex.Message);
            }
        }
        #endregion
    }
}
