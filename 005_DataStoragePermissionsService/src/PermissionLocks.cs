using System;
using DataStorageUtility;
using DataStorageDataContract;
using DataStorageLocks;
using DataStorageLocks.Exceptions;
using System.Reflection;
using DataStorageUtility.Logging;
using DataStorageUtility.Exceptions;
using Autodesk.Social.Core.InversionOfControl;
using DataStorage.Permissions.Utility;

namespace DataStorage.Permissions.Service
{
    /// <summary>
    /// Holds one model's permission-lock state for a single session token. Permission sources and
    /// the model lock are created lazily and released in Dispose.
    /// </summary>
    public class PermissionLocks : IDisposable
    {
        IPermissionSource[] mPermissionSources;
        ModelLock mLock;
        DataStoragePermissionsUtils mPermissionUtils;
        ServiceModelSessionToken mSessionToken;

        private static readonly ModelLockKind sPermissionsLockKind = ModelLockKind.Permissions;

        /// <summary>
        /// Throws rather than returning null, so use before the constructor has set the utilities
        /// fails at the point of access.
        /// </summary>
        DataStoragePermissionsUtils PermissionUtils
        {
            get
            {
                if (null == mPermissionUtils)
                {
                    throw new MemberAccessException("DataStoragePermissionsUtils not initialized");
                }
                return mPermissionUtils;
            }
            set { mPermissionUtils = value; }
        }

        public PermissionLocks(ServiceModelSessionToken sessionToken)
        {
            mSessionToken = sessionToken;
            PermissionUtils = new DataStoragePermissionsUtils(sessionToken.ModelPath, PermissionSourceUtility.PermSourceMedia);
            // Sized by the numeric value of PermissionType.LastPermissionType. getPermissionSource maps each
            // type to index (int)permType - 1, so the first type lands at slot 0 and LastPermissionType at the
            // final slot.
            mPermissionSources = new IPermissionSource[(int)PermissionType.LastPermissionType];
            mLock = null;
        }

        /// <summary>
        /// Returns true only when a new lock database was created. A model-lock database exception
        /// is reported as false rather than thrown, and any other storage exception propagates.
        /// </summary>
        public bool CreateLockDatabases()
        {
            bool bCreadedNewDB = false;

            try
            {
                bCreadedNewDB = PermissionsLock.Create(mSessionToken, sPermissionsLockKind);
            }
            catch (DataStorageException ex)
            {
                if (ex is DataStorageModelLockDBException)
                {
                    bCreadedNewDB = false;
                }
                else
                {
                    throw;
                }
            }
            return bCreadedNewDB;
        }

        /// <summary>
        /// Created on first access, so locking, unlocking or querying the option never sees a null
        /// lock. Dispose clears it, and a later access creates a fresh one.
        /// </summary>
        private ModelLock PermissionsLock
        {
            get
            {
                if (null == mLock)
                {
                    mLock = new ModelLock();
                }
                return mLock;
            }
            set
            {
                mLock = value;
            }
        }

        public ModelLockOption getLockOption()
        {
            return PermissionsLock.Option(mSessionToken, sPermissionsLockKind);
        }

        /// <summary>
        /// Returns null for a type outside FirstPermissionType..LastPermissionType. Otherwise it creates the source
        /// on first request and reuses the same instance for that type afterwards.
        /// </summary>
        public IPermissionSource getPermissionSource(DataStorage.Permissions.PermissionType permType)
        {
            int permIndex;

            // Return null if permType is out of bounds
            if (permType < DataStorage.Permissions.PermissionType.FirstPermissionType ||
                permType > DataStorage.Permissions.PermissionType.LastPermissionType)
            {
                return null;
            }

            // Types start at FirstPermissionType, so subtracting one makes the index zero-based.
            permIndex = (int)permType - 1;
            if (Object.ReferenceEquals(mPermissionSources[permIndex], null))
            {
                mPermissionSources[permIndex] = PermissionSourceUtility.createPermissionSource(permType);
            }
            return mPermissionSources[permIndex];
        }

        /// <summary>
        /// Acquire permissions locks for all permission databases
        /// </summary>
        /// <param name="bReadOnly">true to lock read-only, false to lock for write</param>
        /// <param name="bAllowBecomeNonExclusive">
        /// An exclusive lock is made non-exclusive if this is true and read-while-write and transactional safety are enabled;
        /// it has no effect on a read-only lock.
        /// </param>
        public LockStatus lockPermissions(bool bReadOnly, bool bAllowBecomeNonExclusive)
        {
            using (BlockTimer timer = new BlockTimer(MethodBase.GetCurrentMethod()))
            {
                // The early return happens before any lock attempt, so a holder asking again gets
                // WasLocked instead of an exception from the lock layer.
                ModelLockOption lockOption = getLockOption();
                // This is returned if in any lock
                if ((bReadOnly && LockUtilities.IsModelLockForReadOrWrite((uint)lockOption)) ||
                    (!bReadOnly && LockUtilities.IsModelLockForWrite((uint)lockOption)))
                {
                    return LockStatus.WasLocked;
                }

                // Stays Unknown only if the lock call neither succeeds nor throws one of the
                // handled exceptions. In the shown paths it is always overwritten or the exception
                // is rethrown.
                LockStatus rootLockStatus = LockStatus.Unknown;
                ModelLockOption lockPermOption = ModelLockOption.LockNone;

                if (bReadOnly)
                {
                    lockPermOption = ModelLockOption.LockRead;
                }
                else
                {
                    lockPermOption = ModelLockOption.LockWrite;
                }

                // Set ModelLockOption.LockNonExclusiveReadOrWrite
                if (bAllowBecomeNonExclusive == true && ServerDebugMode.IsAllowReadWhileWrite() == true && ServerDebugMode.IsTransactionalSafetyEnabled() == true)
                {
                    // Only an exclusive request gets the non-exclusive bit. A read-only request is
                    // logged and left unchanged.
                    if (LockUtilities.IsModelLockExclusive((uint)lockPermOption))
                    {
                        lockPermOption |= ModelLockOption.LockNonExclusiveReadOrWrite;
                    }
                    else
                    {
                        LogUtility.logComment("Why there is a LockNonExclusiveReadOrWrite? " + lockPermOption.ToString());
                    }
                }

                // try locks
                try
                {
                    PermissionsLock.Lock(mSessionToken, sPermissionsLockKind, (uint)lockPermOption);
                    rootLockStatus = LockStatus.Locked;
                }
                catch (DataStorageException ex)
                {
                    // Busy and already-locked conditions become status codes for the caller. Every
                    // other storage exception is rethrown unchanged.
                    if (ex is DataStorageModelLockBusyException)
                    {
                        rootLockStatus = LockStatus.Busy;
                    }
                    else if (ex is DataStorageModelAlreadyLockedException)
                    {
                        rootLockStatus = LockStatus.WasLocked;
                    }
                    else
                    {
                        throw;
                    }
                }

                return rootLockStatus;
            }
        }

        /// <summary>
        /// Release permissions files locks for all permission databases
        /// </summary>
        public LockStatus unlockPermissions(out uint wasLockedFor)
        {
            using (BlockTimer timer = new BlockTimer(MethodBase.GetCurrentMethod()))
            {
                LockStatus rootLockStatus = LockStatus.Unknown;
                // Set before the call so the out value is defined even when the unlock throws.
                wasLockedFor = 0;

                try
                {
                    PermissionsLock.Unlock(mSessionToken, sPermissionsLockKind, out wasLockedFor);
                    rootLockStatus = LockStatus.Unlocked;
                }
                catch (DataStorageException ex)
                {
                    // Unlocking when nothing is held is reported as WasNotLocked rather than
                    // treated as an error.
                    if (ex is DataStorageModelWasNotLockedException)
                    {
                        rootLockStatus = LockStatus.WasNotLocked;
                    }
                    else
                    {
                        throw;
                    }
                }
                return rootLockStatus;
            }
        }

        /// <summary>
        /// Always passes ModelLockKind.Permissions, the same kind every other lock call here uses.
        /// </summary>
        public void upgradeLockToExclusive()
        {
            PermissionsLock.UpgradeLockToExclusive(mSessionToken, ModelLockKind.Permissions);
        }

        /// <summary>
        /// Tally the lock state and emptiness of each permission database.
        /// Nothing is tallied if the permissions are not locked.
        /// </summary>
        /// <param name="lockTally">
        /// highest byte = total tests performed
        /// 2nd highest byte = tally for number of DB's tested under a read or write lock
        /// 2nd lowest byte = tally for number of DB's tested under a write lock
        /// lowest byte = tally for number of DB's that are empty or missing
        /// </param>
        public void tallyPermissionSourceLocks(out uint lockTally)
        {
            lockTally = 0;
            uint totalTest = 0;
            uint lockReadOrWriteTally = 0;
            uint lockWriteTally = 0;
            uint lockEmptyTally = 0;

            // The tally below depends on the current lock option. With LockNone the method returns
            // and lockTally stays 0.
            ModelLockOption curPermissionsLockOption = getLockOption();

            // With nothing locked, we cannot check emptyness.
            if (curPermissionsLockOption == DataStorageLocks.ModelLockOption.LockNone)
            {
                return;
            }

            // One pass per permission type, from FirstPermissionType through LastPermissionType inclusive.
            // totalTest therefore ends up equal to the number of types.
            for (DataStorage.Permissions.PermissionType permType = DataStorage.Permissions.PermissionType.FirstPermissionType; permType <= DataStorage.Permissions.PermissionType.LastPermissionType; ++permType)
            {
                totalTest++;

                SourceOption fileOpenOption = SourceOption.Open;
                bool allowGenerateDB = true;

                if (LockUtilities.IsModelLockForWrite((uint)curPermissionsLockOption))
                {
                    lockWriteTally++;
                    fileOpenOption = SourceOption.Open;
                    allowGenerateDB = false;
                }

                if (LockUtilities.IsModelLockForReadOrWrite((uint)curPermissionsLockOption))
                {
                    lockReadOrWriteTally++;
                    fileOpenOption = SourceOption.Open;
                    allowGenerateDB = !LockUtilities.IsModelLockForWrite((uint)curPermissionsLockOption);
                }

                // The source is reused across calls through getPermissionSource and is closed in
                // finally after each test, so no database stays open between iterations.
                IPermissionSource permSource = getPermissionSource(permType);
                try
                {
                    // open all permissions DB that represent given file
                    string filename = mPermissionUtils.getPermissionPath(permType);
                    permSource.openPermissionSource(filename, fileOpenOption, allowGenerateDB);

                    // Tally empty flag from each DB
                    if (permSource.IsEmpty)
                    {
                        lockEmptyTally++;
                    }
                }
                catch (Exception ex)
                {
                    // A missing database, or one that could not be created, counts as empty. Any
                    // other exception aborts the tally, and the out value stays 0.
                    if (ex is PermissionSourceNotFoundException ||
                        ex is PermissionSourceCreateFailedException)
                    {
                        lockEmptyTally++;
                    }
                    else
                    {
                        throw;
                    }
                }
                finally
                {
                    permSource.closePermissionSource();
                }
            }
            // Each counter is masked to one byte, so a count above 255 keeps only its low 8 bits.
            // For example, 4 tested, 4 under read-or-write, 0 under write and 1 empty packs to
            // 0x04040001.
            lockTally = ((0xFF000000u & (totalTest << 24)) | (0x00FF0000u & (lockReadOrWriteTally << 16)) | (0x0000FF00u & (lockWriteTally << 8)) | (0x000000FFu & lockEmptyTally));
        }

        /// <summary>
        /// If a sessionToken has the same token info the servicesKey (i.e. lock holder key)
        /// </summary>
        public bool hasSameSessionToken(ServiceModelSessionToken sessionToken)
        {
            // Equality is decided by ServiceModelSessionToken.Equals on the stored token, not by
            // reference.
            return sessionToken.Equals(mSessionToken);
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Sources are destroyed through PermissionSourceUtility and the lock is disposed.
        /// Each field is then nulled, so a second Dispose does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Get rid of managed resources
                // Go thru the mPermissionSources and call destroyPermissionSource
                // Set the source to null to indicate we have destroyed it
                for (DataStorage.Permissions.PermissionType permType = DataStorage.Permissions.PermissionType.FirstPermissionType; permType <= DataStorage.Permissions.PermissionType.LastPermissionType; ++permType)
                {
                    int permIndex = (int)permType - 1;
                    if (mPermissionSources[permIndex] != null)
                    {
                        PermissionSourceUtility.destroyPermissionSource(mPermissionSources[permIndex]);
                        mPermissionSources[permIndex] = null;
                    }
                }

                if (mLock != null)
                {
                    mLock.Dispose();
                    mLock = null;
                }
            }
        }
        #endregion
    }
}
