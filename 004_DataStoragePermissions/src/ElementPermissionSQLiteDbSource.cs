/*
 * Stores element permission records in a SQLite table and exports them to a binary file.
 * ElementPermissionSQLiteDbSource is the public face: each operation checks its arguments, calls
 * checkAccess, opens a short-lived ElementPermissonSQLiteDbWrapper on the shared mDbConnection,
 * and wraps any exception that is not a PermissionSourceException in a read, write or create
 * failure naming mDbPath. Writes run inside a SQLiteTransaction that is committed only after every
 * row step succeeds. The wrapper owns the SQL text, builds its commands lazily and binds them all
 * through one shared parameter array. Each row carries a Status: 0 for deleted, 1 when the
 * record's user is no one or unassigned, 2 otherwise, and reads of live data skip status 0.
 */
using System.Collections.Generic;
using System.IO;
using System.Data.SQLite;
using DataStorage.Permissions.Utility;

namespace DataStorage.Permissions
{
    /// <summary>
    /// Works on the SQLite connection and path kept by PermissionSQLitDbSource. A
    /// PermissionSourceException passes through each method unchanged, so corruption reports from
    /// the wrapper keep their type; any other exception is turned into a failure exception that
    /// names the database path.
    /// </summary>
    public class ElementPermissionSQLiteDbSource : PermissionSQLitDbSource, IElementPermissionSource
    {
        #region Interface IPermissionDataSource
        /// <summary>
        /// Adds no state of its own; the connection and path come from the base class.
        /// </summary>
        public ElementPermissionSQLiteDbSource()
            : base()
        {
        }

        // Create the permission table.

        protected override void createNewTable()
        {
            // checkAccess is called with true here and before every write, and with false before
            // reads. The transaction makes table and index creation one unit; if either step
            // throws, the using block disposes the transaction uncommitted and it is rolled back.
            checkAccess(true);

            try
            {
                using (SQLiteTransaction xtn = mDbConnection.BeginTransaction())
                {
                    using (ElementPermissonSQLiteDbWrapper sqlWrapper = new ElementPermissonSQLiteDbWrapper(mDbConnection))
                    {
                        sqlWrapper.createTable(true);
                    }
                    xtn.Commit();
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (System.Exception e)
            {
                throw new PermissionSourceCreateFailedException(mDbPath, e.Message);
            }
        }

        /// <summary>
        /// True only when the table holds no rows at all. The underlying query ignores Status, so a
        /// table holding only soft-deleted rows (status 0) still reports false.
        /// </summary>
        public override bool IsEmpty
        {
            get
            {
                checkAccess(false);

                try
                {
                    using (ElementPermissonSQLiteDbWrapper sqlWrapper = new ElementPermissonSQLiteDbWrapper(mDbConnection))
                    {
                        return sqlWrapper.isEmpty();
                    }
                }
                catch (PermissionSourceException)
                {
                    throw;
                }
                catch (System.Exception e)
                {
                    throw new PermissionSourceReadFailedException(mDbPath, e);
                }
            }
        }

        /// <summary>
        /// Appends every row with status above 0 to readPermRecords in ascending ID order and
        /// returns how many were appended; the collection is not cleared first, so items already in
        /// it stay.
        /// </summary>
        public int readAll(ICollection<PermissionRecord> readPermRecords)
        {
            if (null == readPermRecords)
            {
                throw new System.ArgumentNullException("readPermRecords");
            }

            checkAccess(false);

            try
            {
                using (ElementPermissonSQLiteDbWrapper sqlWrapper = new ElementPermissonSQLiteDbWrapper(mDbConnection))
                {
                    return sqlWrapper.readAllRecords(readPermRecords);
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (System.Exception e)
            {
                throw new PermissionSourceReadFailedException(mDbPath, e);
            }
        }

        #endregion

        #region Interface IElementPermissionSource
        /// <summary>
        /// Returns null when no live row matches the element's original id and GUID, which is how
        /// callers tell a missing record apart; two live matching rows raise a corruption exception
        /// from the wrapper.
        /// </summary>
        public PermissionRecord readRecord(InvariantElementId toReadId)
        {
            if (null == toReadId)
            {
                throw new System.ArgumentNullException("toReadId");
            }

            checkAccess(false);

            try
            {
                using (ElementPermissonSQLiteDbWrapper sqlWrapper = new ElementPermissonSQLiteDbWrapper(mDbConnection))
                {
                    return sqlWrapper.readRecord(toReadId);
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (System.Exception e)
            {
                throw new PermissionSourceReadFailedException(mDbPath, e);
            }
        }

        /// <summary>
        /// Looks up each id in turn through one wrapper, so the read command is built once and
        /// reused for the whole loop. Found records go to readPermRecords and missing ids to
        /// unReadIds, and the return value counts only the found ones: three ids with one missing
        /// give 2, with one id in unReadIds. A failure mid-loop leaves the additions made so far in
        /// the output collections.
        /// </summary>
        public int readRecords(ICollection<InvariantElementId> toReadIds, ICollection<PermissionRecord> readPermRecords, ICollection<InvariantElementId> unReadIds)
        {
            if (null == toReadIds || null == readPermRecords || null == unReadIds)
            {
                throw new System.ArgumentNullException("toReadIds, readPermRecords, or unReadIds is null", (System.Exception)null);
            }
            checkAccess(false);

            int nRecordsRead = 0;
            try
            {
                using (ElementPermissonSQLiteDbWrapper sqlWrapper = new ElementPermissonSQLiteDbWrapper(mDbConnection))
                {
                    foreach(InvariantElementId id in toReadIds)
                    {
                        PermissionRecord permRecord = sqlWrapper.readRecord(id);
                        if (null != permRecord)
                        {
                            readPermRecords.Add(permRecord);
                            ++nRecordsRead;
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
            catch (System.Exception e)
            {
                throw new PermissionSourceReadFailedException(mDbPath, e);
            }

            return nRecordsRead;
        }

        /// <summary>
        /// Fills three output collections for a sync since lastCommonEpisodeId: every status 2 row
        /// goes to checkedOutElements, then rows whose GrantDate is greater than the episode's
        /// integer value are split by status, 0 into deletedElements as ids and 1 into
        /// updatedElements as records. lastCommonEpisodeId itself is not null-checked here; the
        /// wrapper calls isValid on it.
        /// </summary>
        public void readUpdatedRecords(EpisodeId lastCommonEpisodeId, 
                                      ICollection<PermissionRecord> checkedOutElements,
                                      ICollection<PermissionRecord> updatedElements, 
                                      ICollection<InvariantElementId> deletedElements)
        {
            if (null == checkedOutElements)
            {
                throw new System.ArgumentNullException("checkedOutElements");
            }

            if (null == deletedElements)
            {
                throw new System.ArgumentNullException("deletedElements");
            }

            if (null == updatedElements)
            {
                throw new System.ArgumentNullException("updatedElements");
            }

            checkAccess(false);

            try
            {
                using (ElementPermissonSQLiteDbWrapper sqlWrapper = new ElementPermissonSQLiteDbWrapper(mDbConnection))
                {
                    // Checked-out rows are read first and with no episode filter, so an element
                    // checked out long before the episode still appears. Status 2 rows never reach
                    // the updated or deleted lists, because the second query keeps only statuses
                    // below 2.
                    sqlWrapper.readCheckedOutRecords(checkedOutElements);
                    sqlWrapper.readUpdatedRecords(lastCommonEpisodeId, updatedElements, deletedElements);
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (System.Exception e)
            {
                throw new PermissionSourceReadFailedException(mDbPath, e);
            }
        }

        /// <summary>
        /// Applies modified records as upserts and deleted records as soft deletes in one
        /// transaction, so either all rows change or none do. Validation runs before checkAccess
        /// and outside the try, so a bad record raises ArgumentException directly and nothing is
        /// written.
        /// </summary>
        public void writeUpdatedRecords(ICollection<PermissionRecord> modifiedRecordsList, 
                                       ICollection<PermissionRecord> newRecordsList, 
                                       ICollection<PermissionRecord> deletedRecordsList)
        {
            if (null == modifiedRecordsList)
            {
                throw new System.ArgumentNullException("modifiedRecordsList");
            }

            if (null == deletedRecordsList)
            {
                throw new System.ArgumentNullException("deletedRecordsList");
            }

            checkValidityOfPermissionRecords(modifiedRecordsList);
            checkValidityOfPermissionRecords(deletedRecordsList);

            checkAccess(true);

            try
            {
                using (SQLiteTransaction xtn = mDbConnection.BeginTransaction())
                {
                    using (ElementPermissonSQLiteDbWrapper sqlWrapper = new ElementPermissonSQLiteDbWrapper(mDbConnection))
                    {
                        foreach (PermissionRecord rec in modifiedRecordsList)
                        {
                            // containRecord matches a row of any status, 0 included, so a
                            // previously deleted element is updated back to a live status instead
                            // of getting a second row; one row per element is what readRecord's
                            // duplicate check expects.
                            if (sqlWrapper.containRecord(rec.PermElementId as InvariantElementId))
                            {
                                sqlWrapper.updateRecord(rec);
                            }
                            else
                            {
                                sqlWrapper.insertRecord(rec);
                            }
                        }

                        // A delete is an update that sets Status to 0, so the row stays and later
                        // shows up in readUpdatedRecords as deleted. The wrapper throws a
                        // corruption exception when the element has no row, which aborts the whole
                        // transaction.
                        foreach (PermissionRecord rec in deletedRecordsList)
                        {
                            sqlWrapper.deleteRecord(rec);
                        }
                    }
                    xtn.Commit();
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (System.Exception e)
            {
                throw new PermissionSourceWriteFailedException(mDbPath, e);
            }
        }

        /// <summary>
        /// Soft-deletes each record in one transaction. It does not run
        /// checkValidityOfPermissionRecords, so records reach the wrapper as they are given.
        /// </summary>
        public void deleteRecords(ICollection<PermissionRecord> toDeleteRecords)
        {
            if (null == toDeleteRecords)
            {
                throw new System.ArgumentNullException("toDeleteRecords");
            }

            checkAccess(true);

            try
            {
                using (SQLiteTransaction xtn = mDbConnection.BeginTransaction())
                {
                    using (ElementPermissonSQLiteDbWrapper sqlWrapper = new ElementPermissonSQLiteDbWrapper(mDbConnection))
                    {
                        foreach (PermissionRecord rec in toDeleteRecords)
                        {
                            sqlWrapper.deleteRecord(rec);
                        }
                    }
                    xtn.Commit();
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (System.Exception e)
            {
                throw new PermissionSourceWriteFailedException(mDbPath, e);
            }
        }

        /// <summary>
        /// Merges into the existing rows: elements already present are updated, the rest are
        /// inserted.
        /// </summary>
        public void writeRecords(ICollection<PermissionRecord> toWritePermRecords)
        {
            writeRecords(toWritePermRecords, false);
        }

        /// <summary>
        /// Replaces the whole table with the given records, discarding every earlier row,
        /// soft-deleted ones included.
        /// </summary>
        public void writeAllRecords(ICollection<PermissionRecord> toWritePermRecords)
        {
            writeRecords(toWritePermRecords, true);
        }

        /// <summary>
        /// Exports the live rows into a binary file in three phases: a header record built from
        /// ElementPermissionFileSource.headerMagicNumber, every row with status above 0 in ID
        /// order, then an end-marker record with a default InvariantElementId. Each phase has its
        /// own try, so the stream is closed on failure and the exception names the phase's target:
        /// the file for header and trailer, the database path for the row copy. The method returns
        /// true only when it completes; each failure throws instead.
        /// </summary>
        public bool writeAllRecordsToFile(string strFileNameWithPath)
        {
            bool retVal = false;

            checkAccess(false);

            // first, make sure the parent directory exists
            string parentDir;
            try
            {
                // GetDirectoryName gives an empty or null result for a bare file name; then no
                // folder is created and the path is used as given.
                parentDir = Path.GetDirectoryName(strFileNameWithPath);
                if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
                {
                    Directory.CreateDirectory(parentDir);
                }
            }
            catch (System.Exception)
            {
                throw new PermissionSourceCreateFailedException(strFileNameWithPath, "failed to create parent's folder");
            }

            // Open the atom file stream
            AtomFileStream fs = null;
            try
            {
                // FileMode.Create with FileShare.None creates or truncates the file and keeps
                // other handles off it while the export runs.
                fs = new AtomFileStream(strFileNameWithPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
            }
            catch (System.Exception e)
            {
                // for any reason, throw an open exception
                fs = null;
                throw new PermissionSourceOpenFailedException(strFileNameWithPath, e.Message);
            }

            // Create the BinaryWriter to do file I/O in the specified encoding.
            BinaryWriter writer = null;
            try
            {
                // All writes happen between beginAtomWrite here and endAtomWrite after the
                // trailer; length and position are reset to 0 so nothing from an earlier file
                // remains before the header.
                fs.beginAtomWrite();
                fs.SetLength(0);
                fs.Seek(0, SeekOrigin.Begin);

                // sPermissionFileEncoding comes from the base class; strings written with it have
                // to be read back with the same encoding.
                writer = new BinaryWriter(fs, sPermissionFileEncoding);

                // first, write out a magic number so that we can recognize this file format later
                InvariantElementId permId = new InvariantElementId(new GUIDValue(), new OriginalElementId(ElementPermissionFileSource.headerMagicNumber));
                PermissionRecord permRecord = new PermissionRecord(permId, new ElementPermissionInfo());
                permRecord.serialize(writer);
            }
            catch (System.Exception e)
            {
                // for any reason, throw an write exception
                fs.Close();
                throw new PermissionSourceWriteFailedException(strFileNameWithPath, e);

            }

            try
            {
                using (ElementPermissonSQLiteDbWrapper sqlWrapper = new ElementPermissonSQLiteDbWrapper(mDbConnection))
                {
                    // The BinaryWriter overload serializes each row into the file as it is read
                    // instead of building a list, so memory use does not grow with the table.
                    sqlWrapper.readAllRecords(writer);
                }
            }
            catch (PermissionSourceException)
            {
                fs.Close();
                throw;
            }
            catch (System.Exception e)
            {
                fs.Close();
                throw new PermissionSourceWriteFailedException(mDbPath, e);
            }

            try
            {
                // finally, write a null entry to indicate the end marker of the file
                PermissionRecord permRecord = new PermissionRecord(new InvariantElementId(), new ElementPermissionInfo());
                // A record with a default InvariantElementId marks the end of the data, so a
                // reader can stop without knowing the record count in advance.
                permRecord.serialize(writer);
                writer.Flush();

                fs.endAtomWrite();
            }
            catch (System.Exception e)
            {
                // for any reason, throw an write exception
                throw new PermissionSourceWriteFailedException(strFileNameWithPath, e);
            }
            finally
            {
                // retVal is set in finally, but the return below is reached only when the try did
                // not throw, since the catch throws again.
                retVal = true;
                fs.Close();
            }

            return retVal;
        }
        #endregion

        //helper methods
        private void checkValidityOfPermissionRecords(ICollection<PermissionRecord> permRecordsCollection)
        {
            // Rejects the whole batch on the first record whose id or info has the wrong concrete
            // type or reports isValid false; it runs before any transaction opens, so a bad record
            // means no row changes. The type test comes first because the wrapper casts with as,
            // which would give null for other types.
            foreach (PermissionRecord perm in permRecordsCollection)
            {
                if (false == (perm.PermElementId is InvariantElementId) ||
                    false == (perm.PermInfo is ElementPermissionInfo))
                {
                    throw new System.ArgumentException("PermElementId is not an InvariantElementId or PermInfo is not an ElementPermissionInfo");
                }

                if (false == perm.PermElementId.isValid() || false == perm.PermInfo.isValid())
                {
                    throw new System.ArgumentException("PermElementId or PermInfo is not valid");
                }
            }
        }

        /// <summary>
        /// bOverwrite true drops the table and rebuilds it from toWritePermRecords; false upserts
        /// each record by element. Both paths run in one transaction, and SQLite rolls back the
        /// drop as well, so a failure leaves the previous table in place.
        /// </summary>
        private void writeRecords(ICollection<PermissionRecord> toWritePermRecords, bool bOverwrite)
        {
            if (null == toWritePermRecords)
            {
                throw new System.ArgumentNullException("toWritePermRecords");
            }

            checkValidityOfPermissionRecords(toWritePermRecords);

            checkAccess(true);

            try
            {
                using (SQLiteTransaction xtn = mDbConnection.BeginTransaction())
                {
                    using (ElementPermissonSQLiteDbWrapper sqlWrapper = new ElementPermissonSQLiteDbWrapper(mDbConnection))
                    {
                        if (bOverwrite)
                        {
                            // The table is re-created without its index and the index is built
                            // once after all inserts, so the inserts do not maintain it row by
                            // row.
                            sqlWrapper.dropTable();
                            sqlWrapper.createTable(false);
                            foreach (PermissionRecord rec in toWritePermRecords)
                            {
                                // No containRecord check is made here because the table was just
                                // emptied; two input records for the same element produce two
                                // rows, which readRecord later reports as corruption.
                                sqlWrapper.insertRecord(rec);
                            }
                            sqlWrapper.createIndex();
                        }
                        else
                        {
                            foreach (PermissionRecord rec in toWritePermRecords)
                            {
                                if (sqlWrapper.containRecord(rec.PermElementId as InvariantElementId))
                                {
                                    sqlWrapper.updateRecord(rec);
                                }
                                else
                                {
                                    sqlWrapper.insertRecord(rec);
                                }
                            }
                        }
                    }
                    xtn.Commit();
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (System.Exception e)
            {
                throw new PermissionSourceWriteFailedException(mDbPath, e);
            }
        }
    }

    /// <summary>
    /// Holds the SQL for the ElementPermissions table and runs it on a connection it does not own.
    /// Commands for repeated operations are created on first use and kept until Dispose, so one
    /// wrapper can serve a whole loop; all of them bind through mParameters, one SQLiteParameter
    /// per column.
    /// </summary>
    class ElementPermissonSQLiteDbWrapper : System.IDisposable
    {
        /// <summary>
        /// Each value is both an index into sColNames and mParameters and the ordinal of that
        /// column in SELECT * results, because the table is created with columns in this order: ID
        /// 0, OriginalElementId 1, ElementGuid 2, GrantDate 3, UserId 4, Status 5. Reordering the
        /// members changes the created layout and the ordinals readOneRecord reads.
        /// </summary>
        private enum Columns
        {
            FirstCol,
            ID = FirstCol,
            OriginalElementId,
            ElementGuid,
            GrantDate,
            UserId,
            Status,
            LastCol = Status
        };

        // table
        private static readonly string sTableName = "ElementPermissions";
        /// <summary>
        /// Sized LastCol + 1, which is 6, one slot per column.
        /// </summary>
        private static readonly string[] sColNames = new string[(int)Columns.LastCol + 1];
        private static readonly string sCreateTableCmdText;
        private static readonly string sCreateIndexCmdText;
        private static readonly string sContainCmdText;
        private static readonly string sCountAllCmdText;
        private static readonly string sIsEmptyCmdText;
        private static readonly string sReadCmdText;
        private static readonly string sReadAllcmdText;
        private static readonly string sInsertCmdText;
        private static readonly string sUpdateCmdText;
        private static readonly string sReadUpdatedRecordsSinceThisEpisodeCmdText;
        private static readonly string sReadCheckedOutRecordsCmdText;
        private static readonly string sDropTableCmdText;

        /// <summary>
        /// The same parameter objects are added to several commands, so a Value set before one call
        /// is still there for whichever command runs next.
        /// </summary>
        private SQLiteParameter[] mParameters;

        private SQLiteConnection mDbConnection;

        private SQLiteCommand mContainCmd;
        private SQLiteCommand mCountAllCmd;
        private SQLiteCommand mIsEmptyCmd;
        private SQLiteCommand mReadCmd;
        private SQLiteCommand mReadAllCmd;
        private SQLiteCommand mInsertCmd;
        private SQLiteCommand mUpdateCmd;
        private SQLiteCommand mReadUpdatedRecordsSinceThisEpisodeCmd;
        private SQLiteCommand mReadCheckedOutRecordsCmd;

        // static ctor
        static ElementPermissonSQLiteDbWrapper()
        {
            // Initialize column names
            for (Columns cur = Columns.FirstCol; cur <= Columns.LastCol; ++cur)
            {
                sColNames[(int)cur] = System.Enum.GetName(typeof(Columns), cur);
            }
            // GetName may answer FirstCol or LastCol for the values they share, so ID and Status
            // are named here.
            sColNames[(int)Columns.ID] = nameof(Columns.ID);
            sColNames[(int)Columns.Status] = nameof(Columns.Status);

            // Placeholder 0 is the table name and 1 to 6 follow the Columns order, which keeps the
            // created column order equal to the enum ordinals. GrantDate holds an episode number
            // as an integer, and UserId a 16-bit user value.
            sCreateTableCmdText =
                    string.Format("CREATE TABLE IF NOT EXISTS {0} " +
                                    "({1} INTEGER PRIMARY KEY AUTOINCREMENT, " +
                                    "{2} INTEGER," +
                                    "{3} GUID," +
                                    "{4} INTEGER," +
                                    "{5} INTEGER, " +
                                    "{6} INTEGER)",
                                    sTableName,
                                    sColNames[(int)Columns.ID],
                                    sColNames[(int)Columns.OriginalElementId],
                                    sColNames[(int)Columns.ElementGuid],
                                    sColNames[(int)Columns.GrantDate],
                                    sColNames[(int)Columns.UserId],
                                    sColNames[(int)Columns.Status]);

            // Create index
            sCreateIndexCmdText =
                    string.Format("CREATE INDEX {0}_{1} ON {2}({0},{1})",
                                    sColNames[(int)Columns.OriginalElementId],
                                    sColNames[(int)Columns.ElementGuid],
                                    sTableName);

            // Matches rows of any status and stops at the first, so the answer is only whether the
            // element has a row at all.
            sContainCmdText =
                    string.Format("SELECT 1 FROM {0} WHERE {1} = ? AND {2} = ? LIMIT 1",
                                    sTableName,
                                    sColNames[(int)Columns.OriginalElementId],
                                    sColNames[(int)Columns.ElementGuid]);

            sCountAllCmdText =
                    string.Format("SELECT COUNT(*) FROM {0}",
                                    sTableName);

            // Reads at most one row of any status; used only to tell whether the table has rows.
            sIsEmptyCmdText =
                    string.Format("SELECT 1 FROM {0} LIMIT 1",
                                    sTableName);

            // Status > 0 hides soft-deleted rows; the two ? placeholders bind OriginalElementId
            // then ElementGuid, the order in which initReadCmd adds them.
            sReadCmdText =
                    string.Format("SELECT * FROM {0} WHERE {1} = ? AND {2} = ? AND {3} > 0",
                                    sTableName,
                                    sColNames[(int)Columns.OriginalElementId],
                                    sColNames[(int)Columns.ElementGuid],
                                    sColNames[(int)Columns.Status]);

            // Ordering by ID gives rows in insertion order, since AUTOINCREMENT ids only grow.
            sReadAllcmdText =
                    string.Format("SELECT * FROM {0} WHERE {1} > 0 ORDER BY {2} ASC",
                                    sTableName,
                                    sColNames[(int)Columns.Status],
                                    sColNames[(int)Columns.ID]);

            // ID is left out so AUTOINCREMENT assigns it; the five ? placeholders bind in the
            // order initInsertCmd adds parameters.
            sInsertCmdText =
                    string.Format("INSERT INTO {0} ({1}, {2}, {3}, {4}, {5}) VALUES (?,?,?,?,?)",
                                    sTableName,
                                    sColNames[(int)Columns.OriginalElementId],
                                    sColNames[(int)Columns.ElementGuid],
                                    sColNames[(int)Columns.GrantDate],
                                    sColNames[(int)Columns.UserId],
                                    sColNames[(int)Columns.Status]);


            // The SET values come before the WHERE keys, which is why initUpdateCmd adds
            // GrantDate, UserId and Status before OriginalElementId and ElementGuid; ?
            // placeholders bind by position, not by name.
            sUpdateCmdText =
                    string.Format("UPDATE {0} SET {1}=?, {2}=?, {3}=? WHERE {4}=? AND {5}=?",
                                    sTableName,
                                    sColNames[(int)Columns.GrantDate],
                                    sColNames[(int)Columns.UserId],
                                    sColNames[(int)Columns.Status],
                                    sColNames[(int)Columns.OriginalElementId],
                                    sColNames[(int)Columns.ElementGuid]);

            // Rows granted after the given episode with status 0 or 1; status 2 rows come from the
            // checked-out query instead.
            sReadUpdatedRecordsSinceThisEpisodeCmdText =
                    string.Format("SELECT * FROM {0} WHERE {1} > ? AND {2} < 2",
                                    sTableName,
                                    sColNames[(int)Columns.GrantDate],
                                    sColNames[(int)Columns.Status]);

            // Status 2 is what executeModificationCommand writes for a record whose user is
            // neither no one nor unassigned.
            sReadCheckedOutRecordsCmdText =
                    string.Format("SELECT * FROM {0} WHERE {1} = 2",
                                    sTableName,
                                    sColNames[(int)Columns.Status]);

            sDropTableCmdText =
                    string.Format("DROP TABLE IF EXISTS {0}",
                                    sTableName);
        }

        public ElementPermissonSQLiteDbWrapper(SQLiteConnection dbConnection)
        {
            mDbConnection = dbConnection;
            mParameters = new SQLiteParameter[(int)Columns.LastCol + 1];

            // Initialize the parameters
            for (Columns cur = Columns.FirstCol; cur <= Columns.LastCol; ++cur)
            {
                mParameters[(int)cur] = new SQLiteParameter("@" + sColNames[(int)cur]);
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Must call Dispose on each command that has been initialized.
            // Source: http://www.sqlite.org/faq.html#q8
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the lazily built commands are disposed; null ones were never used. The connection
        /// is left open, since the source class keeps using it after the wrapper is gone, and the
        /// one-off create, index and drop commands are disposed by their own using blocks.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (null != mContainCmd)
                {
                    mContainCmd.Dispose();
                }

                if (null != mCountAllCmd)
                {
                    mCountAllCmd.Dispose();
                }

                if (null != mIsEmptyCmd)
                {
                    mIsEmptyCmd.Dispose();
                }

                if (null != mReadCmd)
                {
                    mReadCmd.Dispose();
                }

                if (null != mReadAllCmd)
                {
                    mReadAllCmd.Dispose();
                }

                if (null != mInsertCmd)
                {
                    mInsertCmd.Dispose();
                }

                if (null != mUpdateCmd)
                {
                    mUpdateCmd.Dispose();
                }

                if (null != mReadUpdatedRecordsSinceThisEpisodeCmd)
                {
                    mReadUpdatedRecordsSinceThisEpisodeCmd.Dispose();
                }

                if (null != mReadCheckedOutRecordsCmd)
                {
                    mReadCheckedOutRecordsCmd.Dispose();
                }
            }
        }

        #endregion

        /// <summary>
        /// bCreateIndex false lets writeRecords create the table empty and add the index after bulk
        /// inserts.
        /// </summary>
        public void createTable(bool bCreateIndex)
        {
            using (SQLiteCommand cmd = mDbConnection.CreateCommand())
            {
                cmd.CommandText = sCreateTableCmdText;
                cmd.ExecuteNonQuery();
            }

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

        /// <summary>
        /// COUNT(*) counts every row, soft-deleted ones included; System.Data.SQLite returns it as
        /// a long, hence the cast.
        /// </summary>
        public long getSize()
        {
            if (null == mCountAllCmd)
            {
                initCountAllCmd();
            }

            return (long)mCountAllCmd.ExecuteScalar();
        }

        /// <summary>
        /// Any row, whatever its Status, makes the result false.
        /// </summary>
        public bool isEmpty()
        {
            if (null == mIsEmptyCmd)
            {
                initIsEmptyCmd();
            }
            
            using (SQLiteDataReader reader = mIsEmptyCmd.ExecuteReader(System.Data.CommandBehavior.SingleRow))
            {
                if (null != reader && reader.HasRows)
                {
                    return false;
                }
            }

            return true;
        }

        // return the number of records read
        public int readAllRecords(ICollection<PermissionRecord> readPermRecords)
        {
            // executeQueryCommand gets a null id here, so the shared parameters are left as they
            // are; the read-all query has no placeholders.
            if (null == mReadAllCmd)
            {
                initReadAllCmd();
            }

            int recordsRead = 0;
            using (SQLiteDataReader reader = executeQueryCommand(null, mReadAllCmd))
            {
                while (reader.Read())
                {
                    // Read out a record (PermissionRecord).
                    PermissionRecord permRecord = readOneRecord(reader);
                    readPermRecords.Add(permRecord);
                    ++recordsRead;
                }
            }
            return recordsRead;
        }

        /// <summary>
        /// Same query as the collection overload, but each record is serialized to writer as soon
        /// as it is read, and the count of rows written is returned.
        /// </summary>
        public int readAllRecords(BinaryWriter writer)
        {
            if (null == mReadAllCmd)
            {
                initReadAllCmd();
            }

            int recordsRead = 0;
            using (SQLiteDataReader reader = executeQueryCommand(null, mReadAllCmd))
            {
                while (reader.Read())
                {
                    // Read out a record (PermissionRecord)
                    PermissionRecord permRecord = readOneRecord(reader);

                    // Serialize the record
                    permRecord.serialize(writer);

                    ++recordsRead;
                }
            }

            return recordsRead;
        }

        /// <summary>
        /// True when any row, of any status, has this element's original id and GUID.
        /// </summary>
        public bool containRecord(InvariantElementId elemId)
        {
            if (null == mContainCmd)
            {
                initContainCmd();
            }
            
            using (SQLiteDataReader reader = executeQueryCommand(elemId, mContainCmd))
            {
                return null != reader && reader.HasRows;
            }
        }

        /// <summary>
        /// Read() is called once before readOneRecord because HasRows does not move the reader onto
        /// the first row; the second Read() only probes for a duplicate.
        /// </summary>
        public PermissionRecord readRecord(InvariantElementId elemId)
        {
            if (null == mReadCmd)
            {
                initReadCmd();
            }

            using (SQLiteDataReader reader = executeQueryCommand(elemId, mReadCmd))
            {
                if (null == reader || !reader.HasRows)
                {
                    return null;
                }

                reader.Read();
                PermissionRecord permRecord = readOneRecord(reader);

                // A second matching row for the same element means the table is corrupt.
                if (reader.Read())
                {
                    throw new PermissionSourceCorruptionException(mDbConnection.DataSource);
                }

                return permRecord;
            }
        }

        /// <summary>
        /// The as casts rely on checkValidityOfPermissionRecords having checked the types; the
        /// status written is 1 or 2 depending on the user, never 0.
        /// </summary>
        public void insertRecord(PermissionRecord permRecord)
        {
            if (null == mInsertCmd)
            {
                initInsertCmd();
            }

            executeModificationCommand(permRecord.PermElementId as InvariantElementId, permRecord.PermInfo as ElementPermissionInfo, false, mInsertCmd);
        }

        /// <summary>
        /// Overwrites GrantDate, UserId and Status for the element's row;
        /// executeModificationCommand throws a corruption exception unless exactly one row changed,
        /// so updating a missing element fails.
        /// </summary>
        public void updateRecord(PermissionRecord permRecord)
        {
            if (null == mUpdateCmd)
            {
                initUpdateCmd();
            }

            executeModificationCommand(permRecord.PermElementId as InvariantElementId, permRecord.PermInfo as ElementPermissionInfo, false, mUpdateCmd);
        }

        /// <summary>
        /// Soft delete: runs the update command with Status 0, also storing the record's GrantDate
        /// and UserId, so readUpdatedRecords reports the element as deleted when that GrantDate is
        /// after the caller's episode.
        /// </summary>
        public void deleteRecord(PermissionRecord permRecord)
        {
            if (null == mUpdateCmd)
            {
                initUpdateCmd();
            }

            executeModificationCommand(permRecord.PermElementId as InvariantElementId, permRecord.PermInfo as ElementPermissionInfo, true, mUpdateCmd);
        }

        /// <summary>
        /// Appends every status 2 row to checkedOutElements without clearing it first.
        /// </summary>
        public void readCheckedOutRecords(ICollection<PermissionRecord> checkedOutElements)
        {
            if (null == mReadCheckedOutRecordsCmd)
            {
                initreadCheckedOutRecordsCmd();
            }

            using (SQLiteDataReader reader = mReadCheckedOutRecordsCmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Read out a record (PermissionRecord).
                    PermissionRecord permRecord = readOneRecord(reader);
                    checkedOutElements.Add(permRecord);
                }
            }
        }


        /// <summary>
        /// Worked case: with an episode whose integer value is 10, a row with GrantDate 12 and
        /// Status 0 adds its id to deletedElements, one with GrantDate 12 and Status 1 adds its
        /// record to updatedElements, and one with GrantDate 8 is not returned by the query.
        /// </summary>
        public void readUpdatedRecords(EpisodeId id, 
                                      ICollection<PermissionRecord> updatedElements, 
                                      ICollection<InvariantElementId> deletedElements)
        {
            if (null == mReadUpdatedRecordsSinceThisEpisodeCmd)
            {
                initReadUpdatedRecordsSinceThisEpisodeCmd();
            }

            using (SQLiteDataReader reader = executeUpdatedRecordsFromThisEpisodeQueryCommand(id, mReadUpdatedRecordsSinceThisEpisodeCmd))
            {
                if (null == reader || !reader.HasRows)
                {
                    return;
                }

                while (reader.Read())
                {
                    try
                    {
                        // Read out a record (PermissionRecord)
                        PermissionRecord permRecord = readOneRecord(reader);

                        // Status is read as Int16 from column 5; any failure here or in
                        // readOneRecord becomes a corruption exception naming the database.
                        int nStatus = reader.GetInt16((int)Columns.Status);
                        if (0 == nStatus)
                        {
                            deletedElements.Add(permRecord.PermElementId as InvariantElementId);
                        }
                        else if (1 == nStatus)
                        {
                            updatedElements.Add(permRecord);
                        }
                        // Don't take the record if status is 2
                    }
                    catch (System.Exception e)
                    {
                        throw new PermissionSourceCorruptionException(mDbConnection.Database, e.Message);
                    }
                }
            }
        }

        // helper method
        private void initContainCmd()
        {
            mContainCmd = mDbConnection.CreateCommand();

            mContainCmd.CommandText = sContainCmdText;

            mContainCmd.Parameters.Add(mParameters[(int)Columns.OriginalElementId]);
            mContainCmd.Parameters.Add(mParameters[(int)Columns.ElementGuid]);
        }

        private void initCountAllCmd()
        {
            mCountAllCmd = mDbConnection.CreateCommand();

            mCountAllCmd.CommandText = sCountAllCmdText;
        }

        private void initIsEmptyCmd()
        {
            mIsEmptyCmd = mDbConnection.CreateCommand();

            mIsEmptyCmd.CommandText = sIsEmptyCmdText;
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
            mInsertCmd.Parameters.Add(mParameters[(int)Columns.Status]);
        }

        private void initUpdateCmd()
        {
            mUpdateCmd = mDbConnection.CreateCommand();

            mUpdateCmd.CommandText = sUpdateCmdText;

            mUpdateCmd.Parameters.Add(mParameters[(int)Columns.GrantDate]);
            mUpdateCmd.Parameters.Add(mParameters[(int)Columns.UserId]);
            mUpdateCmd.Parameters.Add(mParameters[(int)Columns.Status]);
            mUpdateCmd.Parameters.Add(mParameters[(int)Columns.OriginalElementId]);
            mUpdateCmd.Parameters.Add(mParameters[(int)Columns.ElementGuid]);
        }

        private void initreadCheckedOutRecordsCmd()
        {
            mReadCheckedOutRecordsCmd = mDbConnection.CreateCommand();
            mReadCheckedOutRecordsCmd.CommandText = sReadCheckedOutRecordsCmdText;

            mReadCheckedOutRecordsCmd.Parameters.Add(mParameters[(int)Columns.Status]);
        }

        private void initReadUpdatedRecordsSinceThisEpisodeCmd()
        {
            mReadUpdatedRecordsSinceThisEpisodeCmd = mDbConnection.CreateCommand();
            mReadUpdatedRecordsSinceThisEpisodeCmd.CommandText = sReadUpdatedRecordsSinceThisEpisodeCmdText;

            mReadUpdatedRecordsSinceThisEpisodeCmd.Parameters.Add(mParameters[(int)Columns.GrantDate]);
        }
 
        /// <summary>
        /// A null id leaves the element parameters unchanged, which suits commands without
        /// placeholders; otherwise the original id is stored as an integer and the GUID as the key
        /// pair for the lookup.
        /// </summary>
        private SQLiteDataReader executeQueryCommand(InvariantElementId id, SQLiteCommand cmd)
        {
            if (null != id)
            {
                mParameters[(int)Columns.OriginalElementId].Value = id.OriginalElementId.asInteger();
                mParameters[(int)Columns.ElementGuid].Value = id.GUIDValue.GUID;
            }

            return cmd.ExecuteReader();
        }

        /// <summary>
        /// The episode is bound as an integer only when isValid returns true.
        /// </summary>
        private SQLiteDataReader executeUpdatedRecordsFromThisEpisodeQueryCommand(EpisodeId id, SQLiteCommand cmd)
        {
            if (id.isValid())
            {
                mParameters[(int)Columns.GrantDate].Value = id.asInteger();
            }

            return cmd.ExecuteReader();
        }

        /// <summary>
        /// Sets all five shared parameters even for the update command, where the placeholder order
        /// decides which value goes where. Status is 0 for a delete, 1 when the user is no one or
        /// unassigned, else 2: a record granted to an assigned user is stored with 2 and later
        /// listed as checked out. Exactly one affected row is required; 0 rows (no such element) or
        /// 2 (duplicates) raise a corruption exception naming the data source.
        /// </summary>
        private void executeModificationCommand(InvariantElementId id, ElementPermissionInfo permInfo, bool bDeleteRecord, SQLiteCommand cmd)
        {
            mParameters[(int)Columns.OriginalElementId].Value = id.OriginalElementId.asInteger();
            mParameters[(int)Columns.ElementGuid].Value = id.GUIDValue.GUID;
            mParameters[(int)Columns.GrantDate].Value = permInfo.GrantDate.asInteger();
            mParameters[(int)Columns.UserId].Value = permInfo.UserId.asShort();
            if (bDeleteRecord)
            {
                mParameters[(int)Columns.Status].Value = 0;
            }
            else
            {
                mParameters[(int)Columns.Status].Value = (permInfo.UserId.isNoOne() || permInfo.UserId.isUnassigned()) ? 1 : 2;
            }

            if (cmd.ExecuteNonQuery() != 1)
            {
                throw new PermissionSourceCorruptionException(mDbConnection.DataSource);
            }
        }

        /// <summary>
        /// Reads columns by Columns ordinal, skipping ID and Status; the record carries no status,
        /// so callers that need it read column 5 themselves. GrantDate becomes the EpisodeId, and
        /// UserId is read as a 16-bit value, matching asShort on write.
        /// </summary>
        private PermissionRecord readOneRecord(SQLiteDataReader reader)
        {
            try
            {
                OriginalElementId elemId = new OriginalElementId(reader.GetInt32((int)Columns.OriginalElementId));
                GUIDValue guid = new GUIDValue(reader.GetGuid((int)Columns.ElementGuid));
                EpisodeId episodeId = new EpisodeId(reader.GetInt32((int)Columns.GrantDate));
                UserId userId = new UserId(reader.GetInt16((int)Columns.UserId));

                return new PermissionRecord(new InvariantElementId(guid, elemId), new ElementPermissionInfo(userId, episodeId));
            }
            catch (System.Exception e)
            {
                throw new PermissionSourceCorruptionException(mDbConnection.Database, e.Message);
            }
        }
    }
}
