/*
 * Places administrative locks on the whole server, a folder or a model, records them in an
 * admin-lock database, and waits for client model locks to clear. A lock runs in three stages.
 * First, it checks for admin records on the same path, its ancestors or its descendants, and
 * writes a Locking record. Next, it polls each covered model's data-change and permanent lock
 * databases until the requested option is compatible with every client lock. Last, it promotes the
 * record to Locked. A cancel from another caller marks a Locking record Canceling; the waiting
 * side notices this and answers by deleting its record. Most steps open the admin-lock database
 * only for their own work and close it in a finally, and every path is normalized to forward
 * slashes before use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Autodesk.Social.Core.InversionOfControl;
using DataStorageLocks.Exceptions;
using DataStorageLocks.LockDatabases;
using DataStorageUtility;
using DataStorageUtility.Exceptions;

namespace DataStorageLocks
{
    /// <summary>
    /// Holds one admin-lock database component and two model-lock database components resolved from
    /// the container. Dispose it so they are closed and handed back.
    /// </summary>
    public class AdminLock : IDisposable
    {
        #region Properties

        IAdminLockDB AdminLockDb { get; set; }

        /// <summary>
        /// Data-change lock database of the model currently being checked; it is opened for one
        /// model at a time by openModelLockDBs.
        /// </summary>
        IModelLockDB ModelDataLockDb { get; set; }

        /// <summary>
        /// Permanent lock database of the model currently being checked, opened alongside
        /// ModelDataLockDb.
        /// </summary>
        IModelLockDB ModelPermLockDb { get; set; }

        /// <summary>
        /// False only between openModelLockDBs finding the data-change file missing (with
        /// non-existent objects allowed) and the next closeModelLockDBs. While false,
        /// isCompatibleWithModelLocks treats that database as holding no locks.
        /// </summary>
        bool ModelDataLockDbExists { get; set; }

        bool ModelPermLockDbExists { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Registers the container configuration once per type, before any constructor resolves
        /// components from it.
        /// </summary>
        static AdminLock()
        {
            CastleClassFactory.Instance.AddConfigFile("DataStorageLocksCastle.config");
        }

        public AdminLock()
        {
            AdminLockDb = CastleClassFactory.Instance.Resolve<IAdminLockDB>();
            // Resolved twice so that one instance can hold a model's data-change database and the
            // other its permanent one, both open at the same time.
            ModelDataLockDb = CastleClassFactory.Instance.Resolve<IModelLockDB>();
            ModelPermLockDb = CastleClassFactory.Instance.Resolve<IModelLockDB>();
            // Both flags start true; only openModelLockDBs clears them, when a file is missing.
            ModelDataLockDbExists = true;
            ModelPermLockDbExists = true;
        }

        #endregion

        #region Public methods

        public void lockServer(AdminLockOptions adminLockOption)
        {
            // The server is addressed by an empty path. Passing false here also makes the wait
            // fail for any model whose lock database files are missing.
            lockObject(AdminLockLevels.ServerLock, String.Empty, adminLockOption, false);
        }

        public void unlockServer()
        {
            unlockObject(AdminLockLevels.ServerLock, String.Empty, false);
        }

        public void cancelLockServer()
        {
            cancelLockObject(AdminLockLevels.ServerLock, String.Empty);
        }

        /// <summary>
        /// bAllowNonExistent lets a folder that is not on disk be locked. It also lets models
        /// without lock database files count as unlocked while waiting.
        /// </summary>
        public void lockFolder(string relativeFolderPath, AdminLockOptions adminLockOption, bool bAllowNonExistent)
        {
            lockObject(AdminLockLevels.FolderLock, relativeFolderPath, adminLockOption, bAllowNonExistent);
        }

        public void unlockFolder(string relativeFolderPath, bool bAllowNonExistent)
        {
            unlockObject(AdminLockLevels.FolderLock, relativeFolderPath, bAllowNonExistent);
        }

        public void cancelLockFolder(string relativeFolderPath)
        {
            cancelLockObject(AdminLockLevels.FolderLock, relativeFolderPath);
        }

        /// <summary>
        /// bAllowNonExistent has the same two effects as for folders: a missing model passes
        /// validation, and missing lock database files count as no client locks.
        /// </summary>
        public void lockModel(string relativeModelPath, AdminLockOptions adminLockOption, bool bAllowNonExistent)
        {
            lockObject(AdminLockLevels.ModelLock, relativeModelPath, adminLockOption, bAllowNonExistent);
        }

        public void unlockModel(string relativeModelPath, bool bAllowNonExistent)
        {
            unlockObject(AdminLockLevels.ModelLock, relativeModelPath, bAllowNonExistent);
        }

        public void cancelLockModel(string relativeModelPath)
        {
            cancelLockObject(AdminLockLevels.ModelLock, relativeModelPath);
        }

        /// <summary>
        /// Returns the admin lock recorded at exactly this path and level, or null when there is
        /// none. Records on ancestors or descendants are appended, without clearing, to the
        /// caller's collections when those are non-null; pass null to skip them. The database is
        /// opened read-only and closed even on failure.
        /// </summary>
        public AdminLockState checkLockState(AdminLockLevels adminLockLevel, string relativeLockPath,
                                                ICollection<AdminLockState> ancestralLockStates,
                                                ICollection<AdminLockState> descendantLockStates)
        {

            AdminLockState lockState;

            try
            {
                // Normalized before the lookup, so a\b/ and a/b find the same record.
                unifyLockPath(ref relativeLockPath);

                openAdminLockDB(true);

                ICollection<AdminLockRecord> ancestralRecords = null;
                ICollection<AdminLockRecord> descendantRecords = null;
                AdminLockRecord rec = AdminLockDb.readRecord(relativeLockPath, adminLockLevel,
                                                                out ancestralRecords, out descendantRecords);

                if (rec != null)
                    lockState = new AdminLockState(rec);
                else
                    lockState = null;

                if (ancestralLockStates != null)
                {
                    if (ancestralRecords != null && ancestralRecords.Count > 0)
                        convertRecordsToStates(ancestralRecords, ancestralLockStates);
                }

                if (descendantLockStates != null)
                {
                    if (descendantRecords != null && descendantRecords.Count > 0)
                        convertRecordsToStates(descendantRecords, descendantLockStates);
                }

            }
            catch (DataStorageException)
            {
                // Typed storage errors pass through unchanged; only other exceptions are wrapped
                // with the level and path below.
                throw;
            }
            catch (Exception e)
            {
                throw new DataStorageAdminLockException(adminLockLevel, relativeLockPath,
                    "Unclassified exception in " + MethodInfo.GetCurrentMethod().Name, e);
            }
            finally
            {
                closeAdminLockDB();
            }

            return lockState;
        }

        /// <summary>
        /// Recreates the admin-lock database through createDB(true). Unlike the other operations,
        /// it does not open or close the database around the call. Errors are reported at server
        /// level with an empty path.
        /// </summary>
        public void rebuildLockDb()
        {
            try
            {
                AdminLockDb.createDB(true);
            }
            catch (DataStorageException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DataStorageAdminLockException(AdminLockLevels.ServerLock, String.Empty,
                    "Unclassified exception in " + MethodInfo.GetCurrentMethod().Name, e);
            }
        }

        /// <summary>
        /// Returns every record in the admin-lock database. The return inside try still runs the
        /// finally, so the database is closed after the read completes. Errors are wrapped without
        /// a level or path.
        /// </summary>
        public ICollection<AdminLockRecord> AllRecords()
        {
            try
            {
                openAdminLockDB(true);
                return AdminLockDb.readAllRecords();
            }
            catch (DataStorageException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DataStorageAdminLockException("Unclassified exception in " + MethodInfo.GetCurrentMethod().Name, e);
            }
            finally
            {
                closeAdminLockDB();
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Standard dispose pattern; no finalizer is declared in this class.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Closes any databases that may still be open before handing the components back
                // to the container. The instance must not be used after this.
                closeAdminLockDB();
                closeModelLockDBs();

                CastleClassFactory.Instance.Release(AdminLockDb);
                CastleClassFactory.Instance.Release(ModelDataLockDb);
                CastleClassFactory.Instance.Release(ModelPermLockDb);
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Runs the three lock stages. Any failure after the Locking record was written, including
        /// a cancel noticed while waiting, makes the finally delete that record; that deletion is
        /// how a canceling caller learns its cancel took effect. Path validation runs before the
        /// try, so its exceptions are neither wrapped nor followed by cleanup.
        /// </summary>
        private void lockObject(AdminLockLevels adminLockLevel, string lockPath, AdminLockOptions adminLockOption, bool bAllowNonExistentObject)
        {
            // Pre-step: Check and unify the paths
            unifyLockPath(ref lockPath);

            validateLockPathAndLevel(lockPath, adminLockLevel, bAllowNonExistentObject);

            // Step 1: Lock the Admin-lock DB before waiting, check if there have been locks conflicted, and 
            // add a new record in Admin-lock DB. Note that this function won't check whether it's confliced 
            // with any locks due to models being worked on by some users. rather, it will only check whether
            // or not the locks of folder/model-folder/server have been conflicted.
            bool recIsAdded = false;
            bool anErrorOccur = false;

            try
            {
                // recIsAdded turns true only after writeRecord returns, so a failure inside this
                // step leaves no record to remove.
                lockBeforeWaiting(adminLockLevel, lockPath, adminLockOption, ref recIsAdded);

                // Step 2: wait until all conflicted model locks being unlocked.
                waitClientsToUnlock(adminLockLevel, lockPath, adminLockOption, bAllowNonExistentObject);

                // Step 3: finish adding lock records after waiting until all conflicted model being unlocked.
                lockAfterWaiting(adminLockLevel, lockPath, adminLockOption);
            }
            catch (DataStorageException)
            {
                anErrorOccur = true;
                throw;
            }
            catch (Exception e)
            {
                anErrorOccur = true;
                throw new DataStorageAdminLockException(adminLockLevel, lockPath,
                    "Unclassified exception in " + MethodInfo.GetCurrentMethod().Name, e);
            }
            finally
            {
                // Both catch branches set anErrorOccur, so the pending record is removed whatever
                // the exception type. On success the Locked record stays.
                if ((anErrorOccur) && (recIsAdded))
                    cancelLockAfterWaiting(adminLockLevel, lockPath);
            }
        }

        /// <summary>
        /// Deletes the record at this exact path and level; no status is checked first, so a
        /// Locking, Locked or Canceling record alike is removed. It throws
        /// DataStorageAdminWasNotLockedException when nothing was deleted.
        /// </summary>
        private void unlockObject(AdminLockLevels adminLockLevel, string lockPath, bool bAllowNonExistent)
        {
            try
            {
                unifyLockPath(ref lockPath);

                // The path is validated again here, so unlocking a folder or model that no longer
                // exists needs bAllowNonExistent.
                validateLockPathAndLevel(lockPath, adminLockLevel, bAllowNonExistent);

                openAdminLockDB(false);
                bool bDeleted = AdminLockDb.deleteRecord(lockPath, adminLockLevel);
                if (!bDeleted)
                {
                    throw new DataStorageAdminWasNotLockedException(adminLockLevel, lockPath, "");
                }
            }
            catch (DataStorageException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DataStorageAdminLockException(adminLockLevel, lockPath,
                    "Unclassified exception in " + MethodInfo.GetCurrentMethod().Name, e);
            }
            finally
            {
                closeAdminLockDB();
            }
        }

        /// <summary>
        /// Asks a lock that is still waiting to give up. Phase one rewrites its Locking record as
        /// Canceling; phase two polls until the waiting side deletes that record. Only a Locking
        /// record can be canceled: a missing record, a Locked one, or one already Canceling each
        /// throw.
        /// </summary>
        private void cancelLockObject(AdminLockLevels adminLockLevel, string relativeLockPath)
        {
            AdminLockRecord workingRecord = null;

            try
            {
                unifyLockPath(ref relativeLockPath);

                openAdminLockDB(false);
                ICollection<AdminLockRecord> ancestralRecords = null;
                ICollection<AdminLockRecord> descendantRecords = null;
                workingRecord = AdminLockDb.readRecord(relativeLockPath, adminLockLevel,
                                                                out ancestralRecords, out descendantRecords);
                if (workingRecord == null)
                {
                    throw new DataStorageAdminWasNotLockedException(adminLockLevel, relativeLockPath, "");
                }

                if (workingRecord.Status == LockStatus.Locked)
                    throw new DataStorageAdminAlreadyLockedException("The lock is successful before cancel");

                // check if someone has already tried to unlock this but didn't successfully complete
                if (workingRecord.Status == LockStatus.Canceling)
                {
                    throw new DataStorageAdminLockAlreadyCanceledException(adminLockLevel, relativeLockPath, "There is already a cancel lock.");
                }

                // update state 
                AdminLockRecord rec = new AdminLockRecord(relativeLockPath, adminLockLevel, workingRecord.LockOption, DateTime.Now, LockStatus.Canceling);

                bool bUpdated = AdminLockDb.updateRecord(rec);
                if (!bUpdated)
                {
                    // Since we have already done the above "AdminLockDb.readRecord" it should be a
                    // case of impossible here.
                    throw new DataStorageAdminWasNotLockedException("This should not happen since we have read the record.");
                }
            }
            catch (DataStorageException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DataStorageAdminLockException(adminLockLevel, relativeLockPath,
                    "Unclassified exception in " + MethodInfo.GetCurrentMethod().Name, e);
            }
            finally
            {
                closeAdminLockDB();
            }

            // Wait for the pending lock to notice the cancel request and remove its record.

            uint iterater = 10;
            uint millisecondsPerLoop = 2000;
            while (iterater > 0)
            {
                try
                {
                    openAdminLockDB(false);
                    ICollection<AdminLockRecord> ancestralRecords = null;
                    ICollection<AdminLockRecord> descendantRecords = null;
                    AdminLockRecord rec = AdminLockDb.readRecord(relativeLockPath, adminLockLevel,
                                                                    out ancestralRecords, out descendantRecords);
                    // The lock owner deleted its record after seeing Canceling, so the cancel has
                    // completed.
                    if (rec == null)
                        break;

                    // The waiting side finished first: lockAfterWaiting rewrote the record as
                    // Locked, replacing Canceling.
                    if (rec.Status == LockStatus.Locked)
                        throw new DataStorageAdminAlreadyLockedException("The lock is successful before cancel");

                    // On the last check, the Locking record is put back so the waiting lock is no
                    // longer told to cancel, and then the timeout is reported.
                    if (iterater == 1)
                    {
                        // recover locking status
                        bool bUpdated = AdminLockDb.updateRecord(workingRecord);
                        if (!bUpdated)
                        {
                            throw new DataStorageAdminWasNotLockedException("This should not happen since we have read the record.");
                        }
                        throw new DataStorageAdminLockCancelTimeoutException(adminLockLevel, relativeLockPath, "Cancel waiting time out");
                    }
                }
                catch (DataStorageException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    throw new DataStorageAdminLockException(adminLockLevel, relativeLockPath,
                        "Unclassified exception in " + MethodInfo.GetCurrentMethod().Name, e);
                }
                finally
                {
                    closeAdminLockDB();
                }

                Thread.Sleep((int)millisecondsPerLoop);
                iterater--;
            }
        }


        /// <summary>
        /// Checks for any admin record on the path, its ancestors or its descendants, and if there
        /// is none writes a Locking record. Both happen inside one writable open of the database.
        /// Errors propagate to lockObject, which wraps them.
        /// </summary>
        private void lockBeforeWaiting(AdminLockLevels adminLockLevel, string lockPath, AdminLockOptions adminLockOption, ref bool recIsAdded)
        {
            try
            {
                recIsAdded = false;
                openAdminLockDB(false);

                // Step1: check AdminLockDb
                AdminLockState conflictedLock;
                List<AdminLockState> ancestralConflictedLocks = new List<AdminLockState>();
                List<AdminLockState> descendantConflictedLocks = new List<AdminLockState>();

                if (isAlreadyLockedByAdmin(adminLockLevel, lockPath, out conflictedLock, ancestralConflictedLocks, descendantConflictedLocks))
                {
                    throw new DataStorageAdminAlreadyLockedException(adminLockLevel, lockPath,
                        conflictedLock, ancestralConflictedLocks, descendantConflictedLocks,
                        "The object (model/folder/server) or its lineal objects have been already locked by admin.");
                }

                // Step 2: add a record to lock DB
                AdminLockRecord rec = new AdminLockRecord(lockPath, adminLockLevel, adminLockOption, DateTime.Now, LockStatus.Locking);
                AdminLockDb.writeRecord(rec);
                recIsAdded = true;
            }
            finally
            {
                closeAdminLockDB();
            }
        }

        /// <summary>
        /// Builds the list of models the lock covers and waits on each in turn. The first model
        /// that times out ends the lock with DataStorageModelLockBusyException. Each model has its
        /// own timeout, so the total wait grows with the number of models.
        /// </summary>
        private void waitClientsToUnlock(AdminLockLevels adminLockLevel, string lockPath, AdminLockOptions adminLockOption, bool bAllowNonExistentObject)
        {
            List<string> modelPathList = new List<string>();
            ModelLockKind incompatibleLockKind;
            switch (adminLockLevel)
            {
                // Server and folder locks share this branch; for the server, lockPath is the empty
                // string.
                case AdminLockLevels.ServerLock:
                case AdminLockLevels.FolderLock:
                    {
                        // The folder must be a valid folder here because we have already validated it in lockObject() function.
                        DataStorageUtils.getListOfDescendantModels(lockPath, modelPathList);
                    }
                    break;

                case AdminLockLevels.ModelLock:
                    {
                        modelPathList.Add(lockPath);
                    }
                    break;

                // Any other level leaves the list empty, so nothing is waited for.
                default:
                    {
                    }
                    break;
            }

            foreach (string modelPath in modelPathList)
            {
                if (!waitClientsToUnlockModel(adminLockLevel, lockPath, modelPath, adminLockOption, 
                    bAllowNonExistentObject, out incompatibleLockKind))
                {
                    throw new DataStorageModelLockBusyException(modelPath, incompatibleLockKind,
                        "Model is locked by some client and the waiting is timeout.");
                }
            }
        }

        /// <summary>
        /// Promotes the record to Locked by rewriting it with a fresh timestamp. A Canceling status
        /// set after the last wait check is overwritten here, and cancelLockObject then sees
        /// Locked.
        /// </summary>
        private void lockAfterWaiting(AdminLockLevels adminLockLevel, string lockPath, AdminLockOptions adminLockOption)
        {
            try
            {
                openAdminLockDB(false);
                AdminLockRecord rec = new AdminLockRecord(lockPath, adminLockLevel, adminLockOption, DateTime.Now, LockStatus.Locked);
                bool bUpdated = AdminLockDb.updateRecord(rec);               
                if (!bUpdated)
                {
                    // The record was removed, e.g. by another admin's unlock, after the last wait
                    // check.
                    throw new DataStorageAdminWasNotLockedException(adminLockLevel, lockPath, "");
                }
            }
            finally
            {
                closeAdminLockDB();
            }
        }

        /// <summary>
        /// Removes this lock's record; the result of deleteRecord is not checked.
        /// </summary>
        private void cancelLockAfterWaiting(AdminLockLevels adminLockLevel, string lockPath)
        {
            try
            {
                openAdminLockDB(false);
                AdminLockDb.deleteRecord(lockPath, adminLockLevel);
            }
            finally
            {
                closeAdminLockDB();
            }
        }

        // waitClientsToUnlockModel() periodically checkes whether the conflicted model locks
        // have been all unlocked and will wait until all the locks have been unlocked. Or it
        // will return upon reaching the defined time-out.
        private bool waitClientsToUnlockModel(AdminLockLevels adminLockLevel, string lockPath, string modelPath, AdminLockOptions adminLockOption, 
            bool bAllowNonExistent, out ModelLockKind incompatibleLockKind)
        {
            // loops for 50 (=50*2 seconds=100 seconds) times, if clients haven't all been removed (i.e. the server
            // lock hasn't been obtained), then means the waiting is time out
            uint iterater = 50;

            // unit 2 seconds, check every 2 seconds
            uint millisecondsPerLoop = 2000;

            // Starts false, so running out of passes returns false. The counter drops at the top
            // of each pass, giving 50 checks. Each incompatible check is followed by a 2000 ms
            // sleep, the last one included, which is about 100 seconds in all.
            bool compatibleWithModelLocks = false;

            // This is the kind reported when the data-change database rejects the lock.
            incompatibleLockKind = ModelLockKind.DATA_CHANGE;

            // Each pass re-reads the admin record before touching model locks, so a cancel is
            // noticed within one sleep. The record must still be Locking for the wait to continue.
            while (iterater > 0)
            {
                iterater--;

                try
                {
                    // reset 
                    openAdminLockDB(true);

                    ICollection<AdminLockRecord> ancestralRecords = null;
                    ICollection<AdminLockRecord> descendantRecords = null;
                    AdminLockRecord recordIn = AdminLockDb.readRecord(lockPath, adminLockLevel,
                                                                out ancestralRecords, out descendantRecords);
                    if (recordIn == null)
                    {
                        // We can't find the record, something went wrong.
                        throw new DataStorageAdminWasNotLockedException(adminLockLevel, modelPath, "");
                    }

                    // Handle the situation when two or more users lock at the same time.

                    switch (recordIn.Status)
                    {
                        case LockStatus.Locked:
                            {
                                // This should not happen since in the above, concurrent locking by the same
                                // admin isn't allowed.
                                throw new DataStorageAdminAlreadyLockedException("This should not happen in waitClientsToUnlockModel");
                            }

                        case LockStatus.Canceling:
                            {                                
                                // A cancel has been requested for this lock.
                                throw new DataStorageAdminLockCancelException(adminLockLevel, modelPath, "");
                            }

                        default:
                            {
                                // It's still locking, go ahead and do the following things.
                            }
                            break;
                    }

                    // check if the conflicts currently in the Lock DB with any client txns
                    openModelLockDBs(modelPath, true, bAllowNonExistent);
                    compatibleWithModelLocks = isCompatibleWithModelLocks(adminLockOption, out incompatibleLockKind);
                }
                finally
                {
                    // Model databases are closed and their existence flags reset on every pass, so
                    // a lock file created between passes is seen on the next one.
                    closeModelLockDBs();
                    closeAdminLockDB();
                }

                if (compatibleWithModelLocks == true)
                {
                    // No client is working on this model, it means that the server has been successfully locked.
                    break;
                }

                Thread.Sleep((int)millisecondsPerLoop);
            }

            return compatibleWithModelLocks;
        }

        /// <summary>
        /// Collects every admin record that would conflict: the exact record goes into
        /// conflictedLock, and ancestor and descendant records are appended to the given lists.
        /// Returns true when any of the three is non-empty. The database must already be open, as
        /// lockBeforeWaiting arranges.
        /// </summary>
        private bool isAlreadyLockedByAdmin(AdminLockLevels adminLockLevel, string lockPath, out AdminLockState conflictedLock, 
                                                ICollection<AdminLockState> ancestralConflictedLocks, ICollection<AdminLockState> descendantConflictedLocks)
        {
            conflictedLock = null;
            ICollection<AdminLockRecord> ancestralRecords = null;
            ICollection<AdminLockRecord> descendantRecords = null;
            AdminLockRecord rec = AdminLockDb.readRecord(lockPath, adminLockLevel, out ancestralRecords, out descendantRecords);
            bool bStatus = false;

            if (ancestralRecords != null && ancestralRecords.Count > 0)
            {
                bStatus = true;
                convertRecordsToStates(ancestralRecords, ancestralConflictedLocks);
            }
            
            if (rec != null)
            {
                bStatus = true;
                conflictedLock = new AdminLockState(rec);
            }
            
            if (descendantRecords != null && descendantRecords.Count > 0)
            {
                bStatus = true;
                convertRecordsToStates(descendantRecords, descendantConflictedLocks);
            }

            return bStatus;
        }

        /// <summary>
        /// Checks the requested option against each data-change lock, then against each permanent
        /// lock, and returns false at the first incompatible one, naming its kind. A database
        /// marked missing, or one returning null, counts as holding no locks.
        /// </summary>
        private bool isCompatibleWithModelLocks(AdminLockOptions adminLockOption, out ModelLockKind incompatibleLockKind)
        {
            incompatibleLockKind = ModelLockKind.DATA_CHANGE;

            ICollection<ModelLockRecord> modelDataLocks = ModelDataLockDbExists ? ModelDataLockDb.readAllRecords() : null;
            if (modelDataLocks != null)
            {
                foreach (ModelLockRecord r in modelDataLocks)
                {
                    if (!LockUtilities.IsAdminLockCompatibleWithModelLock(adminLockOption, r.Option, ModelLockKind.DATA_CHANGE))
                        return false;
                }
            }

            ICollection<ModelLockRecord> modelPermanentLocks = ModelPermLockDbExists ? ModelPermLockDb.readAllRecords() : null;
            if (modelPermanentLocks != null)
            {
                foreach (ModelLockRecord r in modelPermanentLocks)
                {
                    if (!LockUtilities.IsAdminLockCompatibleWithModelLock(adminLockOption, r.Option, ModelLockKind.PERMANENT))
                    {
                        incompatibleLockKind = ModelLockKind.PERMANENT;
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Appends to states and keeps whatever is already there.
        /// </summary>
        private void convertRecordsToStates(ICollection<AdminLockRecord> records, ICollection<AdminLockState> states)
        {
            foreach (AdminLockRecord r in records)
            {
                states.Add(new AdminLockState(r));
            }
        }

        /// <summary>
        /// Rejects any segment between '/' separators that contains a character invalid in a file
        /// name, then checks the target on disk according to its level. unifyLockPath has already
        /// turned '\' into '/', so a backslash never reaches this check. The empty server path
        /// splits into one empty segment and passes.
        /// </summary>
        private void validateLockPathAndLevel(string lockPath, AdminLockLevels lockLevel, bool bAllowNonExistentObject)
        {
            // Split the path into each part using Path.AltDirectorySeparatorChar.
            // Then, each part must not contain invalid file name chars using Path.GetInvalidFileNameChars().
            string[] pathParts = lockPath.Split(new char[]{ Path.AltDirectorySeparatorChar});
            foreach (string pathPart in pathParts)
            {
                if (pathPart.IndexOfAny(Path.GetInvalidFileNameChars()) > -1)
                {
                    // The lockPath contains invalid chars.
                    throw new DataStorageAdminLockInvalidPathException(lockLevel, lockPath, "");
                }
            }

            // The following will use DataStorage functions to check the logical validility.
            switch (lockLevel)
            {
                // The server has nothing to check on disk.
                case AdminLockLevels.ServerLock:
                    {
                    }
                    break;

                case AdminLockLevels.FolderLock:
                    {
                        // Get the storage path using Relative path using DataStorage function, if it
                        // doesn't exist, exception.
                        string folderStoragePath = DataStorageUtils.getFolderStoragePathUsingFolderPath(lockPath);
                        string owningModelPath = String.Empty;
                        // A missing folder passes only with bAllowNonExistentObject, and it then
                        // skips the model checks below as well.
                        if (!Directory.Exists(folderStoragePath))
                        {
                            if (!bAllowNonExistentObject)
                            {
                                // The target folder doesn't exist.
                                throw new DataStorageAdminLockPathNotExistException(lockLevel, lockPath, "Target folder doesn't exist: " + lockPath);
                            }
                        }
                        else
                        {
                            // Check whether this is a 'model' folder
                            if (DataStorageUtils.isModelFolder(folderStoragePath))
                            {
                                throw new DataStorageAdminLockFolderIsModelException(lockLevel, lockPath, "Target is a model: " + lockPath);
                            }

                            // Check whether this is a sub-folder of model folder.
                            if (DataStorageUtils.isModelSubFolder(folderStoragePath, out owningModelPath))
                            {
                                throw new DataStorageAdminLockFolderIsModelSubFolderException(lockLevel, lockPath, "Target is a sub-folder of model: " + owningModelPath);
                            }
                        }
                    }
                    break;

                case AdminLockLevels.ModelLock:
                    {
                        // Get the storage path using Relative path using DataStorage function, if it
                        // doesn't exist, exception.
                        string modelStoragePath = DataStorageUtils.getModelStoragePathUsingModelPath(lockPath);
                        // A missing model passes only when allowed. An existing directory must be
                        // a model folder, or the target is a plain folder.
                        if (!Directory.Exists(modelStoragePath))
                        {
                            if (!bAllowNonExistentObject)
                            {
                                // The target model doesn't exist.
                                throw new DataStorageAdminLockPathNotExistException(lockLevel, lockPath, "Target model doesn't exist: " + lockPath);
                            }
                        }
                        else
                        {
                            // Check whether this is a model or not
                            if (!DataStorageUtils.isModelFolder(modelStoragePath))
                            {
                                // The lockPath isn't model but a folder.
                                throw new DataStorageAdminLockModelIsFolderException(lockLevel, lockPath, "Target is not a valid model: " + lockPath);
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Normalizes a path so the same target always has one spelling: backslashes become '/',
        /// trailing separators are dropped, and runs of separators collapse. Example: a\b//c/
        /// becomes a/b//c/, then a/b//c, then a/b/c. A leading '/' is kept, and the empty server
        /// path stays empty.
        /// </summary>
        private void unifyLockPath(ref string lockPath)
        {
            // Replace all '\' with AltDirectorySeparatorChar ('/').
            lockPath = lockPath.Replace('\\', Path.AltDirectorySeparatorChar);

            // Delete the 'AltDirectorySeparatorChar' at the tail.
            lockPath = lockPath.TrimEnd(Path.AltDirectorySeparatorChar);

            //  Delete duplicated chars.
            string dup = new String(Path.AltDirectorySeparatorChar, 2);
            while (lockPath.IndexOf(dup) > -1)
            {
                lockPath = lockPath.Replace(dup, Path.AltDirectorySeparatorChar.ToString());
            }
        }

        private void openAdminLockDB(bool bReadOnly)
        {
            AdminLockDb.openDB(bReadOnly);
        }

        private void closeAdminLockDB()
        {
            AdminLockDb.closeDB();
        }

        /// <summary>
        /// Opens one model's data-change and permanent lock databases read-only. A missing file
        /// throws DataStorageModelLockDBMissingException unless bAllowNonExistent is set. In that
        /// case the matching flag turns false, and that database is skipped until closeModelLockDBs
        /// resets the flags.
        /// </summary>
        private void openModelLockDBs(string modelPath, bool bReadOnly, bool bAllowNonExistent)
        {
            string dataChangeLockDB = LockDBUtilities.GetModelLockDBPath(modelPath, ModelLockKind.DATA_CHANGE);
            if (!File.Exists(dataChangeLockDB))
            {
                if (!bAllowNonExistent)
                {
                    throw new DataStorageModelLockDBMissingException(modelPath, ModelLockKind.DATA_CHANGE, String.Empty);
                }
                ModelDataLockDbExists = false;
            }

            string permLockDB = LockDBUtilities.GetModelLockDBPath(modelPath, ModelLockKind.PERMANENT);
            if (!File.Exists(permLockDB))
            {
                if (!bAllowNonExistent)
                {
                    throw new DataStorageModelLockDBMissingException(modelPath, ModelLockKind.PERMANENT, String.Empty);
                }
                ModelPermLockDbExists = false;
            }

            if (ModelDataLockDbExists)
                ModelDataLockDb.openDB(modelPath, ModelLockKind.DATA_CHANGE, true);
            if (ModelPermLockDbExists)
                ModelPermLockDb.openDB(modelPath, ModelLockKind.PERMANENT, true);
        }

        /// <summary>
        /// Closes both model databases and sets both flags back to true for the next model.
        /// </summary>
        private void closeModelLockDBs()
        {
            ModelDataLockDb.closeDB();
            ModelPermLockDb.closeDB();
            ModelDataLockDbExists = true;
            ModelPermLockDbExists = true;
        }

        #endregion
    }
}
