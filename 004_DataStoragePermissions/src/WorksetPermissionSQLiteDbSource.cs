/*
 * Stores workset permission records, each pairing a workset GUID with a user id, in the SQLite
 * database opened by the base class. Reads can fetch all records, one record by id, or a batch
 * split into found records and ids not found. Writes can merge records into the table, replace the
 * whole table, or delete by id. Every call checks access through the base class, opens a fresh
 * WorksetSQLiteDbWrapper on mDbConnection and disposes it before returning. Changing calls run
 * inside a single transaction that is committed only after every row succeeds.
 * PermissionSourceException passes through untouched; any other exception is wrapped with the
 * connection's DataSource as a create, read or write failure.
 */
namespace DataStorage.Permissions
{
    using System;
    using System.Data.SQLite;
    using System.Collections.Generic;

    public class WorksetPermissionSQLiteDbSource :
        PermissionSQLitDbSource, IWorksetPermissionSource
    {
        public WorksetPermissionSQLiteDbSource()
            : base()
        { }

        /// <summary>
        /// Creates the table and its unique WorksetGuid index in one transaction, so a failed index
        /// step also undoes the table creation.
        /// </summary>
        protected override void createNewTable()
        {
            checkAccess(true);

            try
            {
                using (SQLiteTransaction transaction = mDbConnection.BeginTransaction())
                {
                    using (WorksetSQLiteDbWrapper dbWrapper = new WorksetSQLiteDbWrapper(mDbConnection))
                    {
                        dbWrapper.createTable(true);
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
                throw new PermissionSourceCreateFailedException(mDbConnection.DataSource,
                    ex.Message);
            }
        }

        /// <summary>
        /// Probes for any row, without a transaction and without counting the whole table.
        /// </summary>
        public override bool IsEmpty
        {
            get
            {
                checkAccess(false);

                try
                {
                    using (WorksetSQLiteDbWrapper dbWrapper = new WorksetSQLiteDbWrapper(mDbConnection))
                    {
                        return dbWrapper.isEmpty();
                    }
                }
                catch (PermissionSourceException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    throw new PermissionSourceReadFailedException(
                        mDbConnection.DataSource, ex);
                }
            }
        }

        /// <summary>
        /// Appends every stored record to the caller's collection in ascending ID order without
        /// clearing it first, and returns how many were added, so 0 means the table had no rows. If
        /// a later row fails to convert, the records read before it stay in the collection.
        /// </summary>
        public int readAll(ICollection<PermissionRecord> readPermRecords)
        {
            if (readPermRecords == null)
            {
                throw new ArgumentNullException("readPermRecords");
            }

            checkAccess(false);

            try
            {
                using (WorksetSQLiteDbWrapper dbWrapper = new WorksetSQLiteDbWrapper(mDbConnection))
                {
                    return dbWrapper.readAllRecords(readPermRecords);
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PermissionSourceReadFailedException(
                        mDbConnection.DataSource, ex);
            }
        }

        /// <summary>
        /// Returns null, rather than throwing, when no row has that GUID.
        /// </summary>
        public PermissionRecord readRecord(WorksetElementId toReadId)
        {
            if (toReadId == null)
            {
                throw new ArgumentNullException("toReadId");
            }

            checkAccess(false);

            try
            {
                using (WorksetSQLiteDbWrapper dbWrapper = new WorksetSQLiteDbWrapper(mDbConnection))
                {
                    return dbWrapper.readRecord(toReadId);
                }
            }
            catch(PermissionSourceException)
            {
                throw;
            }
            catch(Exception ex)
            {
                throw new PermissionSourceReadFailedException(
                        mDbConnection.DataSource, ex);
            }
        }

        /// <summary>
        /// Each requested id goes to exactly one output: found records go to readPermRecords and
        /// missing ids go to unReadIds as clones. Both collections are appended to, and the return
        /// value counts only found records. For example, 5 ids with 3 stored returns 3 and adds 2
        /// ids to unReadIds.
        /// </summary>
        public int readRecords(ICollection<WorksetElementId> toReadIds,
                                ICollection<PermissionRecord> readPermRecords,
                                ICollection<WorksetElementId> unReadIds)
        {
            if (toReadIds == null)
            {
                throw new ArgumentNullException("toReadIds");
            }
            if (readPermRecords == null)
            {
                throw new ArgumentNullException("readPermRecords");
            }
            if (unReadIds == null)
            {
                throw new ArgumentNullException("unReadIds");
            }

            checkAccess(false);

            try
            {
                int numOfRead = 0;
                using (WorksetSQLiteDbWrapper dbWrapper = new WorksetSQLiteDbWrapper(mDbConnection))
                {
                    foreach (WorksetElementId toReadId in toReadIds)
                    {
                        PermissionRecord readRecord = dbWrapper.readRecord(toReadId);
                        if (readRecord != null)
                        {
                            readPermRecords.Add(readRecord);
                            numOfRead++;
                        }
                        else
                        {
                            unReadIds.Add((WorksetElementId)toReadId.Clone());
                        }
                    }
                }

                return numOfRead;
            }
            catch(PermissionSourceException)
            {
                throw;
            }
            catch(Exception ex)
            {
                throw new PermissionSourceReadFailedException(
                        mDbConnection.DataSource, ex);
            }
        }

        /// <summary>
        /// Merges records into the table: stored GUIDs get their user id updated, new GUIDs are
        /// inserted, and rows not mentioned stay as they are.
        /// </summary>
        public void writeRecords(ICollection<PermissionRecord> toWritePermRecords)
        {
            writeRecords(toWritePermRecords, false);
        }

        /// <summary>
        /// Removes each listed id that is stored. Ids not in the table are skipped rather than
        /// failing, and all deletions commit together.
        /// </summary>
        public void deleteRecords(ICollection<WorksetElementId> toDeleteIds)
        {
            if (toDeleteIds == null)
            {
                throw new ArgumentNullException("toDeleteIds");
            }

            checkAccess(true);

            try
            {
                using (SQLiteTransaction transaction = mDbConnection.BeginTransaction())
                {
                    using (WorksetSQLiteDbWrapper dbWrapper = new WorksetSQLiteDbWrapper(mDbConnection))
                    {
                        foreach (WorksetElementId toDeleteId in toDeleteIds)
                        {
                            // deleteRecord throws unless exactly one row is removed, so this check
                            // keeps a missing id from aborting the whole batch.
                            if (dbWrapper.containRecord(toDeleteId))
                            {
                                dbWrapper.deleteRecord(toDeleteId);
                            }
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
                throw new PermissionSourceWriteFailedException(
                        mDbConnection.DataSource, ex);
            }          
        }

        /// <summary>
        /// Replaces the entire table with the given records.
        /// </summary>
        public void writeAllRecords(ICollection<PermissionRecord> toWritePermRecords)
        {
            writeRecords(toWritePermRecords, true);
        }

        /// <summary>
        /// Both write paths share one transaction, so a failure on any record leaves the table as
        /// it was before the call.
        /// </summary>
        private void writeRecords(ICollection<PermissionRecord> toWritePermRecords, bool bOverwrite)
        {
            if (toWritePermRecords == null)
            {
                throw new ArgumentNullException("toWritePermRecords");
            }

            checkAccess(true);

            try
            {
                using (SQLiteTransaction transaction = mDbConnection.BeginTransaction())
                {
                    using (WorksetSQLiteDbWrapper dbWrapper = new WorksetSQLiteDbWrapper(mDbConnection))
                    {
                        if (bOverwrite)
                        {
                            // Dropping removes the old rows and their index; the table is
                            // recreated without the index so the inserts run before it exists.
                            dbWrapper.dropTable();
                            dbWrapper.createTable(false);

                            foreach (PermissionRecord permRecord in toWritePermRecords)
                            {
                                // The as casts yield null when the record holds some other runtime
                                // type.
                                WorksetElementId id = permRecord.PermElementId as WorksetElementId;
                                WorksetPermissionInfo permInfo = permRecord.PermInfo as WorksetPermissionInfo;

                                dbWrapper.insertRecord(id, permInfo);
                            }

                            // The index is UNIQUE on WorksetGuid, so two input records with the
                            // same GUID make this step fail and roll back the rewrite.
                            dbWrapper.createIndex();
                        }
                        else
                        {
                            foreach (PermissionRecord permRecord in toWritePermRecords)
                            {
                                WorksetElementId id = permRecord.PermElementId as WorksetElementId;
                                WorksetPermissionInfo permInfo = permRecord.PermInfo as WorksetPermissionInfo;

                                // Update when the GUID is already stored, since updateRecord
                                // requires exactly one affected row; otherwise insert a new row.
                                if (dbWrapper.containRecord(id))
                                {
                                    dbWrapper.updateRecord(id, permInfo);
                                }
                                else
                                {
                                    dbWrapper.insertRecord(id, permInfo);
                                }
                            }
                        }
                    }

                    transaction.Commit();
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch(Exception ex)
            {
                throw new PermissionSourceWriteFailedException(
                        mDbConnection.DataSource, ex);
            } 
        }

    }
}
