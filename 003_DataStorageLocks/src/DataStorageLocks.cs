using System;
using System.Collections.Generic;
using DataStorageUtility;

namespace DataStorageLocks
{
    /// <summary>
    /// Locking level
    /// </summary>
    public enum AdminLockLevels
    {
        /// <summary>
        /// The order runs from the widest scope to the narrowest.
        /// </summary>
        ServerLock,
        FolderLock, ///< Sets an AdminLock at the ServerRelative folder level.
        ModelLock,  ///< Sets an AdminLock at the ServerRelative model level.
    };

    /// <summary>
    /// Admin lock scope
    /// </summary>
    public enum AdminLockOptions
    {
        /// <summary>
        /// This chooses whether the admin lock blocks reads only or both reads and writes.
        /// </summary>
        LockRead,
        LockReadWrite
    };

    /// <summary>
    /// Model lock types
    /// </summary>
    [Flags]
    public enum ModelLockOption
    {
        /// <summary>
        /// The values are distinct bits so options can be OR-ed together, e.g. LockRead |
        /// LockImpatient is 0x0021; LockNone as zero means no bits set, so test it by equality, not
        /// with HasFlag.
        /// </summary>
        LockNone = 0x0000,              // Use default settings (no read/write).
        LockRead = 0x0001,              // Read-only lock.
        LockWrite = 0x0002,             // Exclusive write lock.
        LockPriority = 0x0004,          // Prioritize lock request - lock is granted ahead of competing lock requests, which are counter-priority locked.
        LockDestroyOldContents = 0x0008, // Request to destroy old contents - only to be used with empty lock streams
        LockDeleteFileOnFailure = 0x0010, // Delete lock stream if the lock request fails (otherwise it can still be used without locking)
        LockImpatient = 0x0020,         // Will cancel the lock if it can't be immediately obtained.
        LockQuiet = 0x0040,             // Don't include messages about the lock.
        LockNonExclusiveReadOrWrite = 0x0080,  // If lock is not available, read in the file instead (DO NOT USE UNLESS YOU ABSOLUTELY NEED TO USE THIS FLAG)
        LockSuppressHotFixCheck = 0x0100,      // Suppress hotfix check - only to be used with some caution
        LockUntransacted = 0x0200              // Lock a model for a long term operation (e.g., publish service).
    };
}

namespace DataStorageLocks.LockDatabases
{
    /// <summary>
    /// AdminLock database interface.
    /// </summary>
    public interface IAdminLockDB : IDisposable
    {
        void openDB(bool bReadOnly);
        void closeDB();
        bool createDB(bool bOverwrite);
        ICollection<AdminLockRecord> readAllRecords();
        /// <summary>
        /// Besides the record at lockPath and lockLevel, this returns the lock records above and
        /// below that path through the out collections, so a caller can see locks at other levels
        /// that overlap this one.
        /// </summary>
        AdminLockRecord readRecord(string lockPath, AdminLockLevels lockLevel, out ICollection<AdminLockRecord> ancestralLockRecs, out ICollection<AdminLockRecord> descendantLockRecs);
        bool writeRecord(AdminLockRecord rec);
        bool updateRecord(AdminLockRecord rec);
        bool deleteRecord(string lockPath, AdminLockLevels lockLevel);
    }

    /// <summary>
    /// ModelLock database interface.
    /// </summary>
    public interface IModelLockDB : IDisposable
    {
        /// <summary>
        /// The database is opened for a single model path and lock kind, so each model has its own
        /// lock records.
        /// </summary>
        void openDB(string modelPath, ModelLockKind lockDBKind, bool bReadOnly);
        void closeDB();
        bool createDB(string modelName, ModelLockKind lockDBKind, bool bOverwrite);
        ICollection<ModelLockRecord> readAllRecords();
        ModelLockRecord readRecord(DataStorage.Permissions.UserName userName);
        bool writeRecord(ModelLockRecord rec);
        bool updateRecord(ModelLockRecord rec);
        /// <summary>
        /// The out value wasLockedFor reports how long the removed lock had been held by this user.
        /// </summary>
        bool deleteRecord(DataStorage.Permissions.UserName userName, out uint wasLockedFor);
    }

    /// <summary>
    /// Lock status
    /// </summary>
    public enum LockStatus
    {
        Locked,
        Locking,
        Canceling
    };
}
