/*
 * Stores the list of user names in the SQLite database whose connection, mDbConnection, comes from
 * the base class. The class offers table creation, an emptiness test, a full read, a full
 * overwrite and a single-name append. Each operation first calls checkAccess, with true before
 * steps that change the table and false before reads. It then builds a short-lived
 * UserSQLiteDbWrapper over that connection and disposes it before returning. Changing steps run
 * inside one SQLiteTransaction, so a failure before Commit leaves the table as it was once the
 * uncommitted transaction is disposed. PermissionSourceException passes through unchanged; any
 * other exception is wrapped in a create, read or write failure carrying the connection's
 * DataSource.
 */
namespace DataStorage.Permissions
{
    using System;
    using System.Data.SQLite;

    public class UserSQLiteDbSource : 
        PermissionSQLitDbSource, IUserPermissionSource
    {
        public UserSQLiteDbSource() :
            base()
        {
        }

        /// <summary>
        /// Creates the Users table and, through createTable(true), its unique UserName index in one
        /// transaction, so a failure in the index step also undoes the table creation.
        /// </summary>
        protected override void createNewTable()
        {
            checkAccess(true);

            try
            {
                using (SQLiteTransaction transaction = mDbConnection.BeginTransaction())
                {
                    using (UserSQLiteDbWrapper dbWrapper = new UserSQLiteDbWrapper(mDbConnection))
                    {
                        dbWrapper.createTable(true);
                    }

                    transaction.Commit();
                }
            }
            catch(PermissionSourceException)
            {
                throw;
            }
            catch(Exception ex)
            {
                throw new PermissionSourceCreateFailedException(mDbConnection.DataSource,
                    ex.Message);
            }
        }

        /// <summary>
        /// Reads without a transaction; the wrapper probes for a single row instead of counting, so
        /// any stored name gives false and a table with no rows gives true.
        /// </summary>
        public override bool IsEmpty
        {
            get
            {
                checkAccess(false);

                try
                {
                    using (UserSQLiteDbWrapper dbWrapper = new UserSQLiteDbWrapper(mDbConnection))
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
                    throw new PermissionSourceReadFailedException(mDbConnection.DataSource, 
                        ex);
                }
            }
        }

        /// <summary>
        /// Fills userTable with every stored name in ascending ID order; a name that appears twice
        /// in the table is raised by the wrapper as PermissionSourceCorruptionException.
        /// </summary>
        public void readUserTable(out UserTable userTable)
        {
            checkAccess(false);

            try
            {
                using (UserSQLiteDbWrapper dbWrapper = new UserSQLiteDbWrapper(mDbConnection))
                {
                    userTable = dbWrapper.readAllUserNames();
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PermissionSourceReadFailedException(mDbConnection.DataSource, ex);
            }
        }

        /// <summary>
        /// Replaces every row; if any step fails before Commit, the transaction is disposed
        /// uncommitted and the previous rows remain.
        /// </summary>
        public void writeUserTable(UserTable toWriteUserTable) //overwrite
        {
            if (toWriteUserTable == null)
            {
                throw new ArgumentNullException("toWriteUserTable");
            }

            checkAccess(true);

            try
            {
                using (SQLiteTransaction transaction = mDbConnection.BeginTransaction())
                {
                    using (UserSQLiteDbWrapper dbWrapper = new UserSQLiteDbWrapper(mDbConnection))
                    {
                        // Dropping the table also drops its index, so the index can be built again
                        // below without clashing with the old one.
                        dbWrapper.dropTable();
                        // The table comes back without its index so the inserts run before it
                        // exists; createIndex follows once all names are in.
                        dbWrapper.createTable(false);

                        UserName[] toWriteUserNames = toWriteUserTable.getAllNames();
                        foreach (UserName userName in toWriteUserNames)
                        {
                            dbWrapper.addUserName(userName);
                        }

                        // The index is UNIQUE, so if toWriteUserTable yielded the same name twice,
                        // this step fails and the whole rewrite rolls back.
                        dbWrapper.createIndex();
                    }

                    //decompose the commit() call so we can measure time used by it.
                    using (DataStorageUtility.Logging.BlockTimer timer = new DataStorageUtility.Logging.BlockTimer(
                        System.Reflection.MethodBase.GetCurrentMethod()+" calling SQLiteTransaction.Commit()"))
                    {
                        transaction.Commit();
                    }
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PermissionSourceWriteFailedException(mDbConnection.DataSource, ex);
            }
        }

        /// <summary>
        /// Adds one name only if it is not already stored and reports whether it did; an existing
        /// name returns false without error.
        /// </summary>
        public bool appendUserName(UserName toWriteUserName)
        {
            if (toWriteUserName == null)
            {
                throw new ArgumentNullException("toWriteUserName");
            }

            // Names for which isNoOne is true are rejected before any database work.
            if (toWriteUserName.isNoOne())
            {
                throw new ArgumentException("toWriteUserName is null or empty");
            }

            checkAccess(true);

            try
            {
                using (SQLiteTransaction transaction = mDbConnection.BeginTransaction())
                {
                    bool bAdded = false;
                    using (UserSQLiteDbWrapper dbWrapper = new UserSQLiteDbWrapper(mDbConnection))
                    {
                        // Checking first keeps an already stored name from reaching the insert,
                        // where it would add a second row or break the unique index.
                        if (!dbWrapper.containUserName(toWriteUserName))
                        {
                            dbWrapper.addUserName(toWriteUserName);
                            bAdded = true;
                        }
                    }

                    // Commit runs even when nothing was added, so the transaction always ends
                    // normally on this path.
                    transaction.Commit();

                    return bAdded;
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PermissionSourceWriteFailedException(mDbConnection.DataSource, ex);
            } 
        }
    }
}
