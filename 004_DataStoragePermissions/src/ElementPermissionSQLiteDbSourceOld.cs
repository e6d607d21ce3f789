/*
 * Stores element permission records in one SQLite table and exposes them through the
 * IElementPermissionSource operations. Each public method on the source checks access, creates a
 * short-lived ElementPermissonSQLiteDbWrapperOld over the shared mDbConnection, and disposes it
 * before returning. Read paths run without a transaction. Write paths run inside a transaction
 * that commits only if every row operation succeeds. Every row is keyed by the pair
 * (OriginalElementId, ElementGuid). Exceptions that are already PermissionSourceException pass
 * through unchanged, and any other failure is wrapped with mDbPath into a create, read or write
 * failure exception.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Collections.Generic;

namespace DataStorage.Permissions
{
    /// <summary>
    /// Implementation of IElementPermissionSource
    /// using sqlite
    /// </summary>
    public class ElementPermissionSQLiteDbSourceOld :
        PermissionSQLitDbSource, IElementPermissionSource
    {
        public ElementPermissionSQLiteDbSourceOld()
        {
        }

        #region PermissionSQLitDbSource Implementation
        /// <summary>
        /// Creates the table and its index in one transaction through createTable(true). Failures
        /// other than PermissionSourceException become PermissionSourceCreateFailedException, which
        /// carries only mDbPath and the original message, not the inner exception.
        /// </summary>
        protected override void createNewTable()
        {
            // checkAccess is called with true before every method that changes the database and
            // with false before every read-only method.
            checkAccess(true);

            try
            {
                // Create the new file
                using (SQLiteTransaction transaction = mDbConnection.BeginTransaction())
                {
                    using (ElementPermissonSQLiteDbWrapperOld wrapper =
                            new ElementPermissonSQLiteDbWrapperOld(mDbConnection))
                    {
                        wrapper.createTable(true);
                    }

                    // Commit runs only after every statement has succeeded and the wrapper's
                    // commands have been disposed. If createTable throws, Commit is skipped, and
                    // disposing the transaction in the using block rolls the work back.
                    transaction.Commit();
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PermissionSourceCreateFailedException(mDbPath, ex.Message);
            }
        }
        #endregion

        #region IPermissionSource Implementation
        /// <summary>
        /// True when COUNT(*) over the table returns 0. Each read builds a new wrapper, so the
        /// count command is prepared again on every access.
        /// </summary>
        public override bool IsEmpty
        {
            get
            {
                checkAccess(false);

                try
                {
                    using (ElementPermissonSQLiteDbWrapperOld
                            wrapper = new ElementPermissonSQLiteDbWrapperOld(mDbConnection))
                    {
                        // getSize returns the COUNT(*) result as a long, so the comparison with 0
                        // is done on a 64-bit value.
                        return wrapper.getSize() == 0;
                    }
                }
                catch (PermissionSourceException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    throw new PermissionSourceReadFailedException(mDbPath, ex);
                }
            }
        }

        // Add PermissionRecord's into the readPermRecords, and return their totoal count
        public int readAll(ICollection<PermissionRecord> readPermRecords)
        {
            // The caller's collection is appended to and never cleared, so any records it already
            // holds remain in front of the new ones.
            if (Object.ReferenceEquals(readPermRecords, null))
                throw new ArgumentNullException("readPermRecords");

            checkAccess(false);

            try
            {
                using (ElementPermissonSQLiteDbWrapperOld
                        wrapper = new ElementPermissonSQLiteDbWrapperOld(mDbConnection))
                {
                    // Records arrive in ascending ID order, which is insertion order, because the
                    // read-all query sorts on the autoincrement column.
                    return (wrapper.readAllRecords(readPermRecords));
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PermissionSourceReadFailedException(mDbPath, ex);
            }
        }

        // Read a PermissionRecord by Id
        // Return the read PermissionRecord if successful, otherwise return null
        public PermissionRecord readRecord(InvariantElementId toReadId)
        {
            if (Object.ReferenceEquals(toReadId, null))
                throw new ArgumentNullException("toReadId");

            checkAccess(false);

            try
            {
                using (ElementPermissonSQLiteDbWrapperOld
                        wrapper = new ElementPermissonSQLiteDbWrapperOld(mDbConnection))
                {
                    // Returns null when no row matches the key pair. The wrapper throws
                    // PermissionSourceCorruptionException when more than one row matches, and that
                    // exception passes through the first catch unchanged.
                    return (wrapper.readRecord(toReadId));
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PermissionSourceReadFailedException(mDbPath, ex);
            }
        }

        // Read a group of PermissionRecords whose InvariantPermissionElementId is in toReadIds
        // and add the read PermRecords into the readPermRecords, the unread PermIds into the unReadIds
        // Return the total number of the actually read PermissionRecords
        public int readRecords(ICollection<InvariantElementId> toReadIds, ICollection<PermissionRecord> readPermRecords, ICollection<InvariantElementId> unReadIds)
        {
            if (Object.ReferenceEquals(toReadIds, null))
                throw new ArgumentNullException("toReadIds");
            if (Object.ReferenceEquals(readPermRecords, null))
                throw new ArgumentNullException("readPermRecords");
            if (Object.ReferenceEquals(unReadIds, null))
                throw new ArgumentNullException("unReadIds");

            checkAccess(false);

            int actRead = 0;

            try
            {
                using (ElementPermissonSQLiteDbWrapperOld
                        wrapper = new ElementPermissonSQLiteDbWrapperOld(mDbConnection))
                {
                    PermissionRecord recordRead;

                    // One wrapper, and so one prepared read command, is reused for every id. For
                    // example, with toReadIds {A, B, C} where only B has no row, A and C go to
                    // readPermRecords, B goes to unReadIds, and the method returns 2. Entries that
                    // were already in the output collections are not counted.
                    foreach (InvariantElementId id in toReadIds)
                    {
                        recordRead = wrapper.readRecord(id);
                        if (recordRead != null)
                        {
                            readPermRecords.Add(recordRead);
                            ++actRead;
                        }
                        else
                        {
                            unReadIds.Add(id);
                        }
                    }
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PermissionSourceReadFailedException(mDbPath, ex);
            }

            return actRead;
        }

        public void readUpdatedRecords(
            EpisodeId lastCommonEpisodeId,
            ICollection<PermissionRecord> checkedOutElements,
            ICollection<PermissionRecord> updatedElements,
            ICollection<InvariantElementId> deletedElements)
        {
        }

        public void writeUpdatedRecords(
            ICollection<PermissionRecord> modifiedRecordsList,
            ICollection<PermissionRecord> newRecordsList,
            ICollection<PermissionRecord> deletedRecordsList)
        {
            throw new System.NotSupportedException();
        }

        // Delete a group of PermissionRecords
        public void deleteRecords(ICollection<PermissionRecord> toDeleteRecords)
        {
            if (Object.ReferenceEquals(toDeleteRecords, null))
                throw new ArgumentNullException("toDeleteRecords");

            checkAccess(true);

            try
            {
                using (SQLiteTransaction transaction = mDbConnection.BeginTransaction())
                {
                    using (ElementPermissonSQLiteDbWrapperOld
                            wrapper = new ElementPermissonSQLiteDbWrapperOld(mDbConnection))
                    {
                        // Each record is deleted by the key pair taken from its PermElementId. A
                        // record whose key matches no row makes executeModificationCommand throw,
                        // which skips Commit and rolls back every delete in the batch.
                        foreach (PermissionRecord record in toDeleteRecords)
                        {
                            wrapper.deleteRecord(record.PermElementId as InvariantElementId);
                        }
                    }

                    transaction.Commit();
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PermissionSourceWriteFailedException(mDbPath, ex);
            }
        }

        // Write (insert or update) a group of permission recods
        public void writeRecords(ICollection<PermissionRecord> toWritePermRecords)
        {
            // false selects the insert-or-update path, so existing rows that are not in the
            // collection are kept.
            writeRecords(toWritePermRecords, false);
        }

        // Write all permission recods, overwriting what are already in the database
        public void writeAllRecords(ICollection<PermissionRecord> toWritePermRecords)
        {
            // true selects the purge path, so after commit the table holds exactly the given
            // records.
            writeRecords(toWritePermRecords, true);
        }

        /// <summary>
        /// Copies every row into a file through ElementPermissionFileSource. It returns true when
        /// the copy completes, and any failure is rethrown to the caller rather than reported
        /// through the return value.
        /// </summary>
        public bool writeAllRecordsToFile(string strFileName)
        {
            bool bRet = true;
            List<PermissionRecord> allRecords = new List<PermissionRecord>();

            // The whole table is loaded into memory before the file is opened, so a read failure
            // leaves no file behind.
            readAll(allRecords);

            ElementPermissionFileSource permSource = new ElementPermissionFileSource();
            try
            {
                // SourceOption.CreateNew is passed, so the target file is opened as a new file
                // before all records are written to it.
                permSource.openPermissionSource(strFileName, SourceOption.CreateNew, false);
                permSource.writeAllRecords(allRecords);
            }
            catch (Exception)
            {
                bRet = false;
                throw;
            }
            finally
            {
                // The file source is closed on both the success path and the failure path.
                permSource.closePermissionSource();
            }

            return bRet;
        }

        // Write (insert/update) all permission recods to the database,
        // either overwriting what are already in the database (bOverwrite = true)
        // or using "insert or update" way (bOverwrite = false)
        void writeRecords(ICollection<PermissionRecord> toWritePermRecords, bool bOverwrite)
        {
            // Every record is validated before checkAccess runs and before any transaction starts,
            // so one bad record rejects the whole batch and the database is left untouched.
            if (Object.ReferenceEquals(toWritePermRecords, null))
                throw new ArgumentNullException("toWritePermRecords");

            // validate each PermissionRecord
            foreach (PermissionRecord record in toWritePermRecords)
            {
                // The wrapper later reads these properties with "as" casts, so this type check
                // keeps them from turning into null inside executeModificationCommand.
                if (!(record.PermElementId is InvariantElementId) || !(record.PermInfo is ElementPermissionInfo))
                    throw new ArgumentException("permElementId is not an InvariantElementId or PermInfo is not an ElementPermissionInfo");
                if (!record.PermElementId.isValid() || !record.PermInfo.isValid())
                    throw new ArgumentException("permElementId or PermInfo is not valid");
            }

            checkAccess(true);

            try
            {
                using (SQLiteTransaction transaction = mDbConnection.BeginTransaction())
                {
                    using (ElementPermissonSQLiteDbWrapperOld
                            wrapper = new ElementPermissonSQLiteDbWrapperOld(mDbConnection))
                    {
                        // The purge path drops the table and creates it again inside the same
                        // transaction, so a failure part way through rolls back to the previous
                        // table contents.
                        if (bOverwrite)
                        {
                            // purge
                            wrapper.dropTable();
                            // The index is not built here. SQLite drops a table's indexes together
                            // with the table, so building the index again after the inserts does
                            // not collide with the old one.
                            wrapper.createTable(false);

                            // insert
                            foreach (PermissionRecord record in toWritePermRecords)
                            {
                                wrapper.insertRecord(record);
                            }
                            // create index after inserting all records to speed up
                            wrapper.createIndex();
                        }
                        else
                        {
                            foreach (PermissionRecord record in toWritePermRecords)
                            {
                                // This acts as an upsert on the key pair. It costs one existence
                                // query and then one insert or update for each record, and all of
                                // them share the wrapper's prepared commands.
                                if (!wrapper.containRecord(record.PermElementId as InvariantElementId))
                                {
                                    wrapper.insertRecord(record);
                                }
                                else
                                {
                                    wrapper.updateRecord(record);
                                }
                            }
                        }
                    }

                    // Commit happens only after every record has been processed. Any exception
                    // skips it, and the transaction is rolled back when it is disposed.
                    transaction.Commit();
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PermissionSourceWriteFailedException(mDbPath, ex);
            }
        }
        #endregion
    }

    #region ElementPermissonSQLiteDbWrapperOld
    /// <summary>
    /// Holds the SQL text and the lazily prepared commands for the ElementPermissions table on a
    /// connection that the caller supplies. Disposing the wrapper disposes its commands but never
    /// the connection.
    /// </summary>
    internal class ElementPermissonSQLiteDbWrapperOld : IDisposable
    {
        /// <summary>
        /// Member order defines both the table's column order and the reader ordinals that
        /// readOneRecord uses. Member names become the SQL column names, so renaming or reordering
        /// members changes the schema.
        /// </summary>
        enum Columns { ID = 0, OriginalElementId, ElementGuid, GrantDate, UserId, FirstCol = ID, LastCol = UserId };
        static readonly string sTableName = "ElementPermissions";
        /// <summary>
        /// Five entries, ID through UserId, are filled by the static constructor from the enum
        /// names.
        /// </summary>
        static readonly string[] sColNames = new string[(int) Columns.LastCol + 1];

        static readonly string sCreateTableCmdText;
        static readonly string sCreateIndexCmdText;
        static readonly string sContainCmdText;
        static readonly string sCountAllCmdText;
        static readonly string sReadCmdText;
        static readonly string sReadAllcmdText;
        static readonly string sInsertCmdText;
        static readonly string sUpdateCmdText;
        static readonly string sDeleteCmdText;
        static readonly string sDropTableCmdText;

        /// <summary>
        /// There is one parameter object per column. The same objects are added to several
        /// commands, so setting a Value here affects whichever command runs next.
        /// </summary>
        SQLiteParameter[] mParameters;

        SQLiteConnection mDbConnection;

        /// <summary>
        /// Each command stays null until its first use and is then reused for the rest of the
        /// wrapper's life.
        /// </summary>
        SQLiteCommand mContainCmd;
        SQLiteCommand mCountAllCmd;
        SQLiteCommand mReadCmd;
        SQLiteCommand mReadAllCmd;
        SQLiteCommand mInsertCmd;
        SQLiteCommand mUpdateCmd;
        SQLiteCommand mDeleteCmd;

        static ElementPermissonSQLiteDbWrapperOld()
        {
            // The loop runs from FirstCol to LastCol, which are aliases of ID and UserId, so every
            // column gets its enum name.
            for (Columns columnName = Columns.FirstCol; columnName <= Columns.LastCol; ++columnName)
                sColNames[(int)columnName] = Enum.GetName(typeof(Columns), columnName);

            // The columns are declared in enum order. This keeps SELECT * ordinals aligned with
            // the Columns values: ID is 0, OriginalElementId is 1, ElementGuid is 2, GrantDate is
            // 3 and UserId is 4.
            sCreateTableCmdText = string.Format("CREATE TABLE IF NOT EXISTS {0} ({1} INTEGER PRIMARY KEY AUTOINCREMENT, {2} INTEGER,{3} GUID,{4} INTEGER,{5} INTEGER)",
                                                            sTableName,
                                                            sColNames[(int)Columns.ID],
                                                            sColNames[(int)Columns.OriginalElementId],
                                                            sColNames[(int)Columns.ElementGuid],
                                                            sColNames[(int)Columns.GrantDate],
                                                            sColNames[(int)Columns.UserId]);

            // Produces an index named OriginalElementId_ElementGuid on the key pair that the
            // contain, read, update and delete statements filter on. The statement has no IF NOT
            // EXISTS clause.
            sCreateIndexCmdText = string.Format("CREATE INDEX {0}_{1} ON {2}({0},{1})",
                                                            sColNames[(int)Columns.OriginalElementId],
                                                            sColNames[(int)Columns.ElementGuid],
                                                            sTableName);

            // LIMIT 1 stops the query at the first match, because only the existence of a row
            // matters here.
            sContainCmdText = string.Format("SELECT 1 FROM {0} WHERE {1} = ? AND {2} = ? LIMIT 1",
                                                            sTableName,
                                                            sColNames[(int)Columns.OriginalElementId],
                                                            sColNames[(int)Columns.ElementGuid]);

            sCountAllCmdText = string.Format("SELECT COUNT(*) FROM {0}", sTableName);

            sReadCmdText = string.Format("SELECT * FROM {0} WHERE {1} = ? AND {2} = ?",
                                                            sTableName,
                                                            sColNames[(int)Columns.OriginalElementId],
                                                            sColNames[(int)Columns.ElementGuid]);

            // Sorting on the autoincrement ID returns rows in insertion order.
            sReadAllcmdText = string.Format("SELECT * FROM {0} ORDER BY {1} ASC",
                                                            sTableName,
                                                            sColNames[(int)Columns.ID]);

            // ID is left out so that SQLite assigns it automatically. The four placeholders bind
            // in the order the parameters are added in initInsertCmd.
            sInsertCmdText = string.Format("INSERT INTO {0} ({1}, {2}, {3}, {4}) VALUES (?,?,?,?)",
                                                            sTableName,
                                                            sColNames[(int)Columns.OriginalElementId],
                                                            sColNames[(int)Columns.ElementGuid],
                                                            sColNames[(int)Columns.GrantDate],
                                                            sColNames[(int)Columns.UserId]);

            // The positional placeholders bind in the order the parameters were added. That is why
            // initUpdateCmd adds GrantDate and UserId before the two key columns, matching SET and
            // then WHERE.
            sUpdateCmdText = string.Format("UPDATE {0} SET {1}=?, {2}=? WHERE {3}=? AND {4}=?",
                                                            sTableName,
                                                            sColNames[(int)Columns.GrantDate],
                                                            sColNames[(int)Columns.UserId],
                                                            sColNames[(int)Columns.OriginalElementId],
                                                            sColNames[(int)Columns.ElementGuid]);

            sDeleteCmdText = string.Format("DELETE FROM {0} WHERE {1}=? AND {2}=?",
                                                            sTableName,
                                                            sColNames[(int)Columns.OriginalElementId],
                                                            sColNames[(int)Columns.ElementGuid]);

            sDropTableCmdText = string.Format("DROP TABLE IF EXISTS {0}", sTableName);
        }

        public ElementPermissonSQLiteDbWrapperOld(SQLiteConnection dbConnection)
        {
            mDbConnection = dbConnection;

            mParameters = new SQLiteParameter[(int)(Columns.LastCol) + 1];
            for (Columns columnName = Columns.FirstCol; columnName <= Columns.LastCol; ++columnName)
                mParameters[(int)columnName] = new SQLiteParameter("@" + sColNames[(int) columnName]);
        }

        #region IDisposable methods
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only commands that were actually created are disposed. The connection is not disposed
        /// here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (mContainCmd != null)
                    mContainCmd.Dispose();
                if (mCountAllCmd != null)
                    mCountAllCmd.Dispose();
                if (mReadCmd != null)
                    mReadCmd.Dispose();
                if (mReadAllCmd != null)
                    mReadAllCmd.Dispose();
                if (mInsertCmd != null)
                    mInsertCmd.Dispose();
                if (mUpdateCmd != null)
                    mUpdateCmd.Dispose();
                if (mDeleteCmd != null)
                    mDeleteCmd.Dispose();
            }
        }
        #endregion

        /// <summary>
        /// CREATE TABLE IF NOT EXISTS makes the table step succeed when the table already exists.
        /// The index step runs only when bCreateIndex is true.
        /// </summary>
        public void createTable(bool bCreateIndex)
        {
            using (SQLiteCommand command = mDbConnection.CreateCommand())
            {
                command.CommandText = sCreateTableCmdText;
                command.ExecuteNonQuery();
            }

            if (bCreateIndex)
                createIndex();
        }

        public void createIndex()
        {
            using (SQLiteCommand command = mDbConnection.CreateCommand())
            {
                command.CommandText = sCreateIndexCmdText;
                command.ExecuteNonQuery();
            }
        }

        public void dropTable()
        {
            using (SQLiteCommand command = mDbConnection.CreateCommand())
            {
                command.CommandText = sDropTableCmdText;
                command.ExecuteNonQuery();
            }
        }

        public long getSize()
        {
            if (mCountAllCmd == null)
                initCountAllCmd();

            // COUNT(*) comes back from SQLite as a 64-bit integer, which is why the boxed result
            // is unboxed as long.
            return (long)mCountAllCmd.ExecuteScalar();
        }

        public int readAllRecords(ICollection<PermissionRecord> readPermRecords)
        {
            if (mReadAllCmd == null)
                initReadAllCmd();

            int count = 0;

            // A null id leaves the shared parameters unchanged, because the read-all command has
            // no placeholders.
            using (SQLiteDataReader reader = executeQueryCommand(null, mReadAllCmd))
            {
                while (reader.Read())
                {
                    PermissionRecord recordRead = readOneRecord(reader);
                    readPermRecords.Add(recordRead);
                    ++count;
                }
            }

            return count;
        }

        public bool containRecord(InvariantElementId elemId)
        {
            if (mContainCmd == null)
                initContainCmd();

            using (SQLiteDataReader dataReader = executeQueryCommand(elemId, mContainCmd))
            {
                // HasRows is enough here because the query selects a constant with LIMIT 1.
                return (dataReader != null && dataReader.HasRows);
            }
        }

        public PermissionRecord readRecord(InvariantElementId elemId)
        {
            if (mReadCmd == null)
                initReadCmd();

            using (SQLiteDataReader dataReader = executeQueryCommand(elemId, mReadCmd))
            {
                // if the ElementId can't be found in the file, return null
                if (dataReader == null || !dataReader.HasRows)
                    return null;

                // The first Read positions the reader on the single expected row, which HasRows
                // has already confirmed.
                dataReader.Read();
                PermissionRecord ret = readOneRecord(dataReader);

                // read the next to ensure no record with the same PermissionElementId exists
                // as the same PermissionElementId is not allowed to appear more than once
                if (dataReader.Read())
                    throw new PermissionSourceCorruptionException(mDbConnection.DataSource);

                return ret;
            }
        }

        public void insertRecord(PermissionRecord permRecord)
        {
            if (mInsertCmd == null)
                initInsertCmd();

            // The "as" casts depend on the type checks in writeRecords. Insert binds all four
            // parameters.
            executeModificationCommand(
                permRecord.PermElementId as InvariantElementId,
                permRecord.PermInfo as ElementPermissionInfo,
                mInsertCmd);
        }

        public void updateRecord(PermissionRecord permRecord)
        {
            if (mUpdateCmd == null)
                initUpdateCmd();

            executeModificationCommand(
                permRecord.PermElementId as InvariantElementId,
                permRecord.PermInfo as ElementPermissionInfo,
                mUpdateCmd);
        }

        public void deleteRecord(InvariantElementId elemId)
        {
            if (mDeleteCmd == null)
                initDeleteCmd();

            // Delete passes null info, so the GrantDate and UserId parameters keep stale values,
            // but the delete statement never reads them.
            executeModificationCommand(elemId, null, mDeleteCmd);
        }

        #region private helpers
        private void initContainCmd()
        {
            mContainCmd = mDbConnection.CreateCommand();
            mContainCmd.CommandText = sContainCmdText;
            // Only the two key parameters are attached, in the order of the WHERE clause.
            mContainCmd.Parameters.Add(mParameters[(int)Columns.OriginalElementId]);
            mContainCmd.Parameters.Add(mParameters[(int)Columns.ElementGuid]);
        }

        private void initCountAllCmd()
        {
            mCountAllCmd = mDbConnection.CreateCommand();
            mCountAllCmd.CommandText = sCountAllCmdText;
        }

        private void initReadCmd()
        {
            mReadCmd = mDbConnection.CreateCommand();
            mReadCmd.CommandText = sReadCmdText;
            mReadCmd.Parameters.Add(mParameters[(int)Columns.OriginalElementId]);
            mReadCmd.Parameters.Add(mParameters[(int)Columns.ElementGuid]);
        }

        private void initReadAllCmd()
        {
            mReadAllCmd = mDbConnection.CreateCommand();
            mReadAllCmd.CommandText = sReadAllcmdText;
        }

        private void initInsertCmd()
        {
            mInsertCmd = mDbConnection.CreateCommand();
            mInsertCmd.CommandText = sInsertCmdText;
            mInsertCmd.Parameters.Add(mParameters[(int)Columns.OriginalElementId]);
            mInsertCmd.Parameters.Add(mParameters[(int)Columns.ElementGuid]);
            mInsertCmd.Parameters.Add(mParameters[(int)Columns.GrantDate]);
            mInsertCmd.Parameters.Add(mParameters[(int)Columns.UserId]);
        }

        private void initUpdateCmd()
        {
            mUpdateCmd = mDbConnection.CreateCommand();
            mUpdateCmd.CommandText = sUpdateCmdText;
            // These lines add the values first and the keys second, to line up with the
            // placeholders in sUpdateCmdText.
            mUpdateCmd.Parameters.Add(mParameters[(int)Columns.GrantDate]);
            mUpdateCmd.Parameters.Add(mParameters[(int)Columns.UserId]);
            mUpdateCmd.Parameters.Add(mParameters[(int)Columns.OriginalElementId]);
            mUpdateCmd.Parameters.Add(mParameters[(int)Columns.ElementGuid]);
        }

        private void initDeleteCmd()
        {
            mDeleteCmd = mDbConnection.CreateCommand();
            mDeleteCmd.CommandText = sDeleteCmdText;
            mDeleteCmd.Parameters.Add(mParameters[(int)Columns.OriginalElementId]);
            mDeleteCmd.Parameters.Add(mParameters[(int)Columns.ElementGuid]);
        }

        /// <summary>
        /// The id's key pair is written into the shared parameters. The caller owns the returned
        /// reader and must dispose it.
        /// </summary>
        private SQLiteDataReader executeQueryCommand(InvariantElementId id, SQLiteCommand cmd)
        {
            if (null != id)
            {
                mParameters[(int)Columns.OriginalElementId].Value = id.OriginalElementId.asInteger();
                mParameters[(int)Columns.ElementGuid].Value = id.GUIDValue.GUID;
            }
            return (cmd.ExecuteReader());
        }

        private void executeModificationCommand(InvariantElementId id, ElementPermissionInfo permInfo, SQLiteCommand cmd)
        {
            // The key pair is always set. GrantDate becomes an integer, and UserId becomes a short
            // through asShort.
            mParameters[(int)Columns.OriginalElementId].Value = id.OriginalElementId.asInteger();
            mParameters[(int)Columns.ElementGuid].Value = id.GUIDValue.GUID;
            if (null != permInfo)
            {
                mParameters[(int)Columns.GrantDate].Value = permInfo.GrantDate.asInteger();
                mParameters[(int)Columns.UserId].Value = permInfo.UserId.asShort();
            }

            // Exactly one affected row is required. An update or delete whose key matches no row,
            // or matches duplicate rows, throws PermissionSourceCorruptionException.
            if (cmd.ExecuteNonQuery() != 1)
                throw new PermissionSourceCorruptionException(mDbConnection.DataSource);
        }

        private PermissionRecord readOneRecord(SQLiteDataReader reader)
        {
            try
            {
                // Ordinals come straight from the Columns enum, so column 1 is read as Int32,
                // column 2 as Guid, column 3 as Int32 and column 4 as Int16. The GrantDate value
                // is rebuilt as an EpisodeId.
                OriginalElementId origElemId = new OriginalElementId(reader.GetInt32((int)(Columns.OriginalElementId)));
                GUIDValue guid = new GUIDValue(reader.GetGuid((int)(Columns.ElementGuid)));
                EpisodeId episodeId = new EpisodeId(reader.GetInt32((int)(Columns.GrantDate)));
                UserId userId = new UserId(reader.GetInt16((int)(Columns.UserId)));

                return (new PermissionRecord(
                    new InvariantElementId(guid, origElemId),
                    new ElementPermissionInfo(userId, episodeId)));
            }
            catch (Exception ex)
            {
                // Any conversion failure, such as a NULL or a wrongly typed cell, is reported as
                // corruption, together with the connection's database name and the original
                // message.
                throw new PermissionSourceCorruptionException(mDbConnection.Database, ex.Message);
            }
        }
        #endregion
    }
    #endregion
}
