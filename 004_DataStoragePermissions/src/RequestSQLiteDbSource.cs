/*
 * Stores element permission requests in a SQLite database as two tables: one row per request in
 * Requests and one row per requested element in RequestedElements, linked by the request's GUID
 * string. Each public operation first calls the inherited checkAccess, then builds a short-lived
 * RequestSQLiteDbWrapper on the inherited connection. The wrapper prepares its SQL commands lazily
 * and disposes them when the operation ends. Writes run inside a SQLite transaction that is
 * committed only after every statement succeeds. Any exception from the database is rethrown as a
 * permission-source read, write or create exception that carries the database path.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Data.SQLite;
using System.Data.Common;

namespace DataStorage.Permissions
{
    /// <summary>
    /// Request permission source backed by SQLite; it uses the inherited mDbConnection and mDbPath,
    /// so a source must be opened before any of these members are used.
    /// </summary>
    public class RequestSQLiteDbSource : PermissionSQLitDbSource, IRequestPermissionSource
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public RequestSQLiteDbSource()
            : base()
        {
        }

        #region IRequestPermissionSource implementation

        /// <summary>
        /// IRequestPermissionSource interface method, reads all the permission records from database.
        /// </summary>
        /// <param name="readEPermReqs"> list containing read records. </param>
        /// <returns> number of records read. </returns>
        public int readAll(IList<ElementPermissionRequest> readEPermReqs)
        {
            if (readEPermReqs == null)
            {
                throw new ArgumentNullException("readEPermReqs");
            }

            // Reads pass false to checkAccess and writes pass true, so the base class can tell
            // reading from writing.
            checkAccess(false);

            int count = 0;
            try
            {
                // A new wrapper is made for each call, so its prepared commands live only as long
                // as this one read.
                using (RequestSQLiteDbWrapper dbWrapper = new RequestSQLiteDbWrapper(mDbConnection))
                {
                    // Appends to readEPermReqs without clearing it first, so requests already in
                    // the list are kept.
                    count = dbWrapper.readAllRequests(readEPermReqs);
                }
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception, alongside the database
                // path.
                throw new PermissionSourceReadFailedException(mDbPath, ex);
            }

            return count;
        }

        /// <summary>
        /// IRequestPermissionSource interface method, writes the given permission records to database.
        /// </summary>
        /// <param name="toWriteEPermReqs"> list of permission records to write. </param>
        public void writeAll(IList<ElementPermissionRequest> toWriteEPermReqs)
        {
            if (toWriteEPermReqs == null)
            {
                throw new ArgumentNullException("toWriteEPermReqs");
            }

            checkAccess(true);

            // The list is validated before any table is touched, so an invalid list leaves the
            // database unchanged.
            if (!RequestPermissionSourceUtility.checkRequests(toWriteEPermReqs))
            {
                throw new ArgumentException("toWriteEPermReqs is not a valid request list");
            }

            try
            {
                // If any step below throws, the transaction is disposed without Commit, so the
                // drop and the inserts are rolled back and the old tables remain.
                using (SQLiteTransaction sqlTransaction = mDbConnection.BeginTransaction())
                {
                    using (RequestSQLiteDbWrapper dbWrapper = new RequestSQLiteDbWrapper(mDbConnection))
                    {
                        // Dropping both tables also removes their indexes, which lets createIndex
                        // run again below without a name clash.
                        dbWrapper.dropTable();
                        // Tables are created without indexes so the inserts below do not have to
                        // maintain an index row by row.
                        dbWrapper.createNewTable(false);

                        foreach (ElementPermissionRequest request in toWriteEPermReqs)
                        {
                            dbWrapper.insertOneRequest(request);
                        }

                        // The indexes are built once, after all rows are inserted.
                        dbWrapper.createIndex();
                    }

                    sqlTransaction.Commit();
                }
            }
            catch (Exception ex)
            {
                throw new PermissionSourceWriteFailedException(mDbPath, ex);
            }
        }

        /// <summary>
        /// IRequestPermissionSource interface method, appends one specific permission request at the same permission source.
        /// </summary>
        /// <param name="toWriteOneEPermReq"> the permission request. </param>
        /// <returns> true if successful appended, else false. </returns>
        public bool appendRequest(ElementPermissionRequest toWriteOneEPermReq)
        {
            if (toWriteOneEPermReq == null)
            {
                throw new ArgumentNullException("toWriteOneEPermReq");
            }

            checkAccess(true);

            try
            {
                using (SQLiteTransaction sqlTransaction = mDbConnection.BeginTransaction())
                {
                    using (RequestSQLiteDbWrapper dbWrapper = new RequestSQLiteDbWrapper(mDbConnection))
                    {
                        // If the request id is already present, the method returns before
                        // inserting; the transaction is then disposed uncommitted, and nothing is
                        // written.
                        if (dbWrapper.exists(toWriteOneEPermReq.RequestId))
                        {
                            return false;
                        }

                        dbWrapper.insertOneRequest(toWriteOneEPermReq);
                    }

                    sqlTransaction.Commit();
                }
            }
            catch (Exception ex)
            {
                throw new PermissionSourceWriteFailedException(mDbPath, ex);
            }

            // True is reached only after the insert has been committed.
            return true;
        }

        /// <summary>
        /// IRequestPermissionSource interface method, querying whether the permission source contains nothing.
        /// </summary>
        /// <returns> true if the permission source is empty, else false</returns>
        public override bool IsEmpty
        {
            get
            {
                // Emptiness is a read, so write access is not required.
                checkAccess(false);

                try
                {
                    using (RequestSQLiteDbWrapper dbWrapper = new RequestSQLiteDbWrapper(mDbConnection))
                    {
                        // Only the Requests table is checked; RequestedElements is not consulted.
                        return dbWrapper.isEmpty();
                    }
                }
                catch (Exception ex)
                {
                    throw new PermissionSourceReadFailedException(mDbPath, ex);
                }
            }
        }
        #endregion

        #region Overrided method
        /// <summary>
        /// Called by the base class to set up a fresh request database; unlike writeAll, it builds
        /// the indexes right away.
        /// </summary>
        protected override void createNewTable()
        {
            checkAccess(true);

            try
            {
                using (SQLiteTransaction sqlTransaction = mDbConnection.BeginTransaction())
                {
                    using (RequestSQLiteDbWrapper dbWrapper = new RequestSQLiteDbWrapper(mDbConnection))
                    {
                        dbWrapper.createNewTable(true);
                    }

                    sqlTransaction.Commit();
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is passed on here, not the exception itself.
                throw new PermissionSourceCreateFailedException(mDbPath, ex.Message);
            }
        }
        #endregion

        #region Inner class RequestSQLiteDbWrapper
        /// <summary>
        /// Sqlite database wrapper class
        /// </summary>
        private class RequestSQLiteDbWrapper : IDisposable
        {
            /// <summary>
            /// Table and column names are combined into the SQL text with string.Format; values are
            /// always supplied through parameters.
            /// </summary>
            private const string sTableNameRequests = "Requests";
            private const string sTableNameRequestedElements = "RequestedElements";
            private const string colRequestId = "PermissionRequestId";
            private const string colTimeStamp = "TimeStamp";
            private const string colUserId = "UserId";
            private const string colOriginalElementId = "OriginalElementId";
            private const string colElementGuid = "ElementGuid";
            /// <summary>
            /// Borrowed from the owning source; Dispose does not close or dispose it.
            /// </summary>
            private SQLiteConnection mDbConnection = null;

            // Parameterized commands
            private SQLiteCommand mCountRequestCmd = null;
            private SQLiteCommand mCountAllCmd = null;
            private SQLiteCommand mIsEmptyCmd = null;
            private SQLiteCommand mClearRequestsCmd = null;
            private SQLiteCommand mClearElementsCmd = null;
            private SQLiteCommand mReadAllCmd = null;
            private SQLiteCommand mInsertRequestCmd = null;
            private SQLiteCommand mInsertElementCmd = null;

            // Parameters
            private SQLiteParameter paramRequestId = new SQLiteParameter("@" + colRequestId);
            /// <summary>
            /// Each parameter object is shared by every command that binds it, so one value set on
            /// paramRequestId applies to the count, request insert and element insert commands
            /// alike.
            /// </summary>
            private SQLiteParameter paramTimeStamp = new SQLiteParameter("@" + colTimeStamp);
            private SQLiteParameter paramUserId = new SQLiteParameter("@" + colUserId);
            private SQLiteParameter paramOriginalElementId = new SQLiteParameter("@" + colOriginalElementId);
            private SQLiteParameter paramElementGuid = new SQLiteParameter("@" + colElementGuid);

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="dbConnection"> SQLite database file connection. </param>
            public RequestSQLiteDbWrapper(SQLiteConnection dbConnection)
            {
                mDbConnection = dbConnection;
            }

            /// <summary>
            /// Create new database table
            /// </summary>
            /// <param name="bCreateIndex"> create index if true</param>
            public void createNewTable(bool bCreateIndex)
            {
                using (SQLiteCommand command = mDbConnection.CreateCommand())
                {
                    // ID is an autoincrement key, so ordering by ID follows insertion order;
                    // readAllRequests relies on this to rebuild requests and their elements in the
                    // order they were written.
                    command.CommandText = string.Format("CREATE TABLE IF NOT EXISTS {0} (ID INTEGER PRIMARY KEY AUTOINCREMENT, {1} GUID,{2} INTEGER,{3} INTEGER)",
                                                        sTableNameRequests, colRequestId, colTimeStamp, colUserId);
                    command.ExecuteNonQuery();

                    // Element rows refer to their request through the PermissionRequestId value,
                    // not through the Requests ID.
                    command.CommandText = string.Format("CREATE TABLE IF NOT EXISTS {0} (ID INTEGER PRIMARY KEY AUTOINCREMENT, {1} GUID,{2} INTEGER,{3} GUID)",
                                                        sTableNameRequestedElements, colRequestId, colOriginalElementId, colElementGuid);
                    command.ExecuteNonQuery();
                }

                if (bCreateIndex)
                {
                    createIndex();
                }
            }

            /// <summary>
            /// Create index on the table.
            /// </summary>
            public void createIndex()
            {
                using (SQLiteCommand command = mDbConnection.CreateCommand())
                {
                    // None of the three statements uses IF NOT EXISTS, so each index name must be
                    // absent when this runs.
                    command.CommandText = string.Format("CREATE INDEX {0} ON {1}({0})", colRequestId, sTableNameRequests);
                    command.ExecuteNonQuery();

                    command.CommandText = string.Format("CREATE INDEX {0} ON {1}({2})", "PermissionRequestIdForElements", sTableNameRequestedElements, colRequestId);
                    command.ExecuteNonQuery();

                    // Composite index on (OriginalElementId, ElementGuid), named by joining the
                    // two column names with an underscore.
                    command.CommandText = string.Format("CREATE INDEX {0}_{1} ON {2}({0}, {1})", colOriginalElementId, colElementGuid, sTableNameRequestedElements);
                    command.ExecuteNonQuery();
                }
            }

            /// <summary>
            /// Drop the database table
            /// </summary>
            public void dropTable()
            {
                using (SQLiteCommand command = mDbConnection.CreateCommand())
                {
                    command.CommandText = string.Format("DROP TABLE IF EXISTS {0}", sTableNameRequests);
                    command.ExecuteNonQuery();

                    command.CommandText = string.Format("DROP TABLE IF EXISTS {0}", sTableNameRequestedElements);
                    command.ExecuteNonQuery();
                }
            }

            /// <summary>
            /// Checks if the permission request exists.
            /// </summary>
            /// <param name="requestId"> Permission request id </param>
            /// <returns> true if the request exists, else false </returns>
            public bool exists(PermissionRequestId requestId)
            {
                initCountRequestCmd();

                // The GUID is bound in its string form, matching how insertOneRequest stores
                // request ids.
                paramRequestId.Value = requestId.GUID.GUID.ToString();

                using (SQLiteDataReader reader = mCountRequestCmd.ExecuteReader())
                {
                    // LIMIT 1 means at most one row comes back, so HasRows alone answers whether
                    // the id exists.
                    return reader != null && reader.HasRows;
                }
            }

            /// <summary>
            /// Get the total number of permission requests.
            /// </summary>
            /// <returns> the number of permission requests. </returns>
            public long getTotalRequestsCount()
            {
                initCountAllCmd();

                // SQLite returns COUNT(*) as a 64-bit integer, which is why it is cast to long.
                return (long)mCountAllCmd.ExecuteScalar();
            }

            /// <summary>
            /// Checks if the database contains nothing.
            /// </summary>
            /// <returns> true if the source is empty, else false. </returns>
            public bool isEmpty()
            {
                // Unlike the other commands, the null check for this one is made here rather than
                // inside its init method.
                if (mIsEmptyCmd == null)
                {
                    initIsEmptyCmd();
                }

                using (SQLiteDataReader reader = mIsEmptyCmd.ExecuteReader(CommandBehavior.SingleRow))
                {
                    // Any returned row means at least one request exists, so false is returned
                    // below.
                    if (reader == null || !reader.HasRows) // empty return true
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Clear request table and element table
            /// </summary>
            public void clearRequests()
            {
                // Deletes rows from both tables but keeps the tables and their indexes.
                initClearCmd();
                mClearRequestsCmd.ExecuteNonQuery();
                mClearElementsCmd.ExecuteNonQuery();
            }

            /// <summary>
            /// Read all the permission requests.
            /// </summary>
            /// <param name="readEPermReqs"> The list of permission requests read from database. </param>
            /// <returns> Number of permission requests read. </returns>
            public int readAllRequests(IList<ElementPermissionRequest> readEPermReqs)
            {
                initReadAllCmd();
                int count = 0;
                using (SQLiteDataReader reader = mReadAllCmd.ExecuteReader())
                {
                    // ordered by PermissionRequestId
                    Guid lastReqGuid = Guid.Empty;
                    // Placeholders only; real objects are built when the first row with a new
                    // request GUID is read.
                    ElementPermissionRequest request = new ElementPermissionRequest();
                    PermissionRequestId requestId = new PermissionRequestId();
                    UserId userId = new UserId();
                    TimeStamp creationTime = new TimeStamp();
                    InvariantElementIdSet idSet = new InvariantElementIdSet();

                    while (reader.Read())
                    {
                        // Columns are 0 request GUID, 1 timestamp, 2 user id, 3 original element
                        // id, 4 element GUID, in the order selected by initReadAllCmd.
                        Guid newReqGuid = reader.GetGuid(0);

                        // Example: rows (A,e1), (A,e2), (B,null) create request A on its first
                        // row, add e1 and e2 to it, then create B with no elements; the count is
                        // 2.
                        if (!newReqGuid.Equals(lastReqGuid))   // a new request, add the former request into the list
                        {
                            GUIDValue reqGuid = new GUIDValue(newReqGuid);
                            requestId = new PermissionRequestId(reqGuid);
                            // The timestamp was stored from a ulong and is read back as Int64,
                            // then cast back to ulong.
                            creationTime = new TimeStamp((ulong)reader.GetInt64(1));
                            // The user id was stored from a short and is read back with GetInt16.
                            userId = new UserId(reader.GetInt16(2));
                            idSet = new InvariantElementIdSet();
                            request = new ElementPermissionRequest(requestId, userId, creationTime, idSet);
                            // The request goes into the list before its elements are read; later
                            // rows add elements to this same object through its ElementIdSet.
                            readEPermReqs.Add(request);
                            ++count;

                            lastReqGuid = newReqGuid;
                        }

                        // Columns 3 and 4 form the element id, which is added to whichever request
                        // is current. A request with no elements comes as one row with both null.
                        if (reader.IsDBNull(3))
                        {
                            continue;
                        }
                        OriginalElementId originalId = new OriginalElementId(reader.GetInt32(3));
                        GUIDValue elementGuid = new GUIDValue(reader.GetGuid(4));
                        InvariantElementId elementId = new InvariantElementId(elementGuid, originalId);

                        request.ElementIdSet.Add(elementId);
                    }
                }

                // The count is the number of distinct requests, not the number of joined rows.
                return count;
            }

            /// <summary>
            /// Insert one request into permission source.
            /// </summary>
            /// <param name="request"> An item of permission request. </param>
            public void insertOneRequest(ElementPermissionRequest request)
            {
                initInsertCmds();

                // The request id is set once here and, because the parameter is shared, is reused
                // by every element row inserted below.
                paramRequestId.Value = request.RequestId.GUID.GUID.ToString();
                paramTimeStamp.Value = request.CreationTimeStamp.asUlong();
                paramUserId.Value = request.UserId.asShort();

                // insert request row
                mInsertRequestCmd.ExecuteNonQuery();

                // insert element item rows
                foreach (InvariantElementId elementId in request.ElementIdSet)
                {
                    paramOriginalElementId.Value = elementId.OriginalElementId.asInteger();
                    // Unlike the request id, the element GUID is bound as a Guid value rather than
                    // as a string.
                    paramElementGuid.Value = elementId.GUIDValue.GUID;

                    mInsertElementCmd.ExecuteNonQuery();
                }
            }

            /// <summary>
            /// Each init method builds its command on first use and reuses it for the rest of the
            /// wrapper's life.
            /// </summary>
            private void initCountRequestCmd()
            {
                if (mCountRequestCmd != null)
                {
                    return;
                }

                mCountRequestCmd = mDbConnection.CreateCommand();
                // The single ? placeholder is bound to paramRequestId, the parameter added to this
                // command.
                mCountRequestCmd.CommandText = string.Format("SELECT 1 FROM {0} WHERE {1} = ? LIMIT 1", sTableNameRequests, colRequestId);
                mCountRequestCmd.Parameters.Add(paramRequestId);
            }

            private void initCountAllCmd()
            {
                if (mCountAllCmd != null)
                {
                    return;
                }

                mCountAllCmd = mDbConnection.CreateCommand();
                mCountAllCmd.CommandText = string.Format("SELECT COUNT(*) FROM {0}", sTableNameRequests);
            }

            private void initIsEmptyCmd()
            {
                // This method has no null check of its own and creates a new command each time it
                // is called.
                mIsEmptyCmd = mDbConnection.CreateCommand();
                mIsEmptyCmd.CommandText = string.Format("SELECT 1 FROM {0} LIMIT 1", sTableNameRequests);
            }

            private void initClearCmd()
            {
                if (mClearRequestsCmd != null && mClearElementsCmd != null)
                {
                    return;
                }

                // Both delete commands are rebuilt together, so they are always created as a pair.
                mClearRequestsCmd = mDbConnection.CreateCommand();
                mClearRequestsCmd.CommandText = string.Format("DELETE FROM {0}", sTableNameRequests);
                mClearElementsCmd = mDbConnection.CreateCommand();
                mClearElementsCmd.CommandText = string.Format("DELETE FROM {0}", sTableNameRequestedElements);
            }

            private void initReadAllCmd()
            {
                if (mReadAllCmd != null)
                {
                    return;
                }

                mReadAllCmd = mDbConnection.CreateCommand();
                // LEFT JOIN keeps requests that have no elements; ordering by Requests.ID keeps
                // all rows of one request together, and ordering by RequestedElements.ID then
                // keeps its elements in insertion order.
                mReadAllCmd.CommandText = string.Format(@"SELECT {0}.{2}, {0}.{3}, {0}.{4}, {1}.{5}, {1}.{6}
                                                     FROM {0} LEFT JOIN {1} ON {0}.{2}={1}.{2}                                                        
                                                     ORDER BY {0}.ID, {1}.ID", sTableNameRequests, sTableNameRequestedElements,
                                                     colRequestId, colTimeStamp, colUserId, colOriginalElementId, colElementGuid);
            }

            private void initInsertCmds()
            {
                if (mInsertRequestCmd != null && mInsertRequestCmd != null)
                {
                    return;
                }

                // Positional ? placeholders are bound in the order the parameters are added, so
                // the Add order below must match the column order in the INSERT.
                mInsertRequestCmd = mDbConnection.CreateCommand();
                mInsertRequestCmd.CommandText = string.Format("INSERT INTO {0}({1}, {2}, {3}) VALUES(?, ?, ?)", sTableNameRequests, colRequestId, colTimeStamp, colUserId);
                mInsertRequestCmd.Parameters.Add(paramRequestId);
                mInsertRequestCmd.Parameters.Add(paramTimeStamp);
                mInsertRequestCmd.Parameters.Add(paramUserId);

                mInsertElementCmd = mDbConnection.CreateCommand();
                mInsertElementCmd.CommandText = string.Format("INSERT INTO {0}({1}, {2}, {3}) VALUES(?, ?, ?)", sTableNameRequestedElements, colRequestId, colOriginalElementId, colElementGuid);
                mInsertElementCmd.Parameters.Add(paramRequestId);
                mInsertElementCmd.Parameters.Add(paramOriginalElementId);
                mInsertElementCmd.Parameters.Add(paramElementGuid);
            }

            #region IDisposable implementation
            /// <summary>
            /// Disposes every command this wrapper created; the connection itself is left open.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                // This object will be cleaned up by the Dispose method.
                // Therefore, you should call GC.SupressFinalize to
                // take this object off the finalization queue
                // and prevent finalization code for this object
                // from executing a second time.
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// When disposing is false nothing is released; this class declares no finalizer.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                // Dispose does the actual data deletion if disposing is true
                if (disposing)
                {
                    // dispose all the disposables
                    if (mCountRequestCmd != null)
                        mCountRequestCmd.Dispose();

                    if (mCountAllCmd != null)
                        mCountAllCmd.Dispose();

                    if (mIsEmptyCmd != null)
                        mIsEmptyCmd.Dispose();

                    if (mClearRequestsCmd != null)
                        mClearRequestsCmd.Dispose();

                    if (mClearElementsCmd != null)
                        mClearElementsCmd.Dispose();

                    if (mReadAllCmd != null)
                        mReadAllCmd.Dispose();

                    if (mInsertRequestCmd != null)
                        mInsertRequestCmd.Dispose();

                    if (mInsertElementCmd != null)
                        mInsertElementCmd.Dispose();
                }
            }
            #endregion // IDisposable implementation
        }
        #endregion // Inner class RequestSQLiteDbWrapper
    }
}
