/*
 * Exception types for admin locks. The base type carries the lock level and path as properties so
 * handlers need not parse the message, and it passes the path on to its own base only for model
 * locks. Each subclass marks one outcome of AdminLock's lock, cancel or path checks. Each repeats
 * the same constructor set: level and path with or without an inner exception, the parameterless
 * and message forms, and the serialization constructor.
 */
using System;
using System.Runtime.Serialization;

namespace DataStorageLocks.Exceptions
{
    public class DataStorageAdminLockException : DataStorageLockException
    {
        // Customized properties, so that we don't have to parsed from the 'Message'.
        public AdminLockLevels LockLevel { get; private set; }
        /// <summary>
        /// Set only by the level-and-path constructors. The message-only constructors leave
        /// LockLevel at its default and LockPath null.
        /// </summary>
        public string LockPath { get; private set; }

        /// <summary>
        /// For ModelLock, the path goes to the base's first argument; for folder and server locks
        /// an empty string goes there instead, while LockPath still holds the path. Example: a
        /// folder lock on a/b gives the base "" and sets LockPath to a/b.
        /// </summary>
        public DataStorageAdminLockException(	AdminLockLevels lockLevel, string lockPath, 
												string errMsg, Exception innerException) : 
												base(lockLevel == AdminLockLevels.ModelLock ?  lockPath : "", 
													 errMsg, innerException)
        {
            LockLevel = lockLevel;
            LockPath = lockPath;
        }
        /// <summary>
        /// Chains to the four-argument form with no inner exception.
        /// </summary>
        public DataStorageAdminLockException(AdminLockLevels lockLevel, string lockPath, string errMsg) : 
            this(lockLevel, lockPath, errMsg, null)
        {
        }

        public DataStorageAdminLockException()
        {
        }

        public DataStorageAdminLockException( string message ) : base(message)
        {
        }

        /// <summary>
        /// Used by AdminLock.AllRecords, which has no single level or path to report.
        /// </summary>
        public DataStorageAdminLockException( string message, Exception innerException ) 
        :	base( message, innerException )
        {
        }

        protected DataStorageAdminLockException( SerializationInfo info, StreamingContext context ) 
        :	base( info, context )
        {
        }
    }

    // Exception: a cancel has already been requested for this lock.
    public class DataStorageAdminLockAlreadyCanceledException : DataStorageAdminLockException
    {
        /// <summary>
        /// Raised by cancelLockObject when the record is already Canceling, meaning another cancel
        /// is in progress.
        /// </summary>
        public DataStorageAdminLockAlreadyCanceledException(AdminLockLevels lockLevel, string lockPath, string errMsg, Exception innerException) :
            base(lockLevel, lockPath, errMsg, innerException)
        {
        }
        public DataStorageAdminLockAlreadyCanceledException(AdminLockLevels lockLevel, string lockPath, string errMsg) :
            this(lockLevel, lockPath, errMsg, null)
        {
        }

        public DataStorageAdminLockAlreadyCanceledException()
        {
        }

        public DataStorageAdminLockAlreadyCanceledException(string message)
            : base(message)
        {
        }

        public DataStorageAdminLockAlreadyCanceledException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected DataStorageAdminLockAlreadyCanceledException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    // Exception A lock with the given path at the given level already exists, so it can't be applied
    // The exception contains all conflicted locks
    public class DataStorageAdminAlreadyLockedException : DataStorageAdminLockException
    {
        /// <summary>
        /// The record at the exact path, or null when only ancestors or descendants conflict.
        /// </summary>
        public AdminLockState ConflictedLock { get; private set; }
        /// <summary>
        /// Records on ancestor paths. Both lists are null when the message-only constructors are
        /// used, as AdminLock does for status conflicts.
        /// </summary>
        public System.Collections.Generic.List<AdminLockState> AncestralConflictedLocks { get; private set; }
        public System.Collections.Generic.List<AdminLockState> DescendantConflictedLocks { get; private set; }

        /// <summary>
        /// Stores the lists as given, so they are the same lists that lockBeforeWaiting filled.
        /// </summary>
        public DataStorageAdminAlreadyLockedException(AdminLockLevels lockLevel, string lockPath, 
                                                      AdminLockState conflictedLock, 
                                                      System.Collections.Generic.List<AdminLockState> ancestralConflictedLocks,
                                                      System.Collections.Generic.List<AdminLockState> descendantConflictedLocks,
                                                      string errMsg, Exception innerException) :
            base(lockLevel, lockPath, errMsg, innerException)
        {
            ConflictedLock = conflictedLock;
            AncestralConflictedLocks = ancestralConflictedLocks;
            DescendantConflictedLocks = descendantConflictedLocks;
        }
        public DataStorageAdminAlreadyLockedException(AdminLockLevels lockLevel, string lockPath, 
                                                      AdminLockState conflictedLock, 
                                                      System.Collections.Generic.List<AdminLockState> ancestralConflictedLocks,
                                                      System.Collections.Generic.List<AdminLockState> descendantConflictedLocks,
                                                      string errMsg) :
            this(lockLevel, lockPath, conflictedLock, ancestralConflictedLocks, descendantConflictedLocks, errMsg, null)
        {
        }

        public DataStorageAdminAlreadyLockedException()
        {
        }

        public DataStorageAdminAlreadyLockedException(string message)
            : base(message)
        {
        }

        public DataStorageAdminAlreadyLockedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected DataStorageAdminAlreadyLockedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    // Internal implicit exception: a cancel has been requested while the lock is still waiting.
    public class DataStorageAdminLockCancelException : DataStorageAdminLockException
    {
        /// <summary>
        /// Thrown by waitClientsToUnlockModel once it reads a Canceling status. lockObject then
        /// deletes the pending record, which ends the canceling caller's wait. The path it carries
        /// is the model being waited on.
        /// </summary>
        public DataStorageAdminLockCancelException(AdminLockLevels lockLevel, string lockPath, string errMsg, Exception innerException) :
            base(lockLevel, lockPath, errMsg, innerException)
        {
        }
        public DataStorageAdminLockCancelException(AdminLockLevels lockLevel, string lockPath, string errMsg) :
            this(lockLevel, lockPath, errMsg, null)
        {
        }

        public DataStorageAdminLockCancelException()
        {
        }

        public DataStorageAdminLockCancelException(string message)
            : base(message)
        {
        }

        public DataStorageAdminLockCancelException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected DataStorageAdminLockCancelException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    // Internal implicit exception: cancelation timeout
    public class DataStorageAdminLockCancelTimeoutException : DataStorageAdminLockException
    {
        /// <summary>
        /// Thrown by cancelLockObject when the pending lock keeps its record through all ten
        /// checks; by then the Locking status has been restored.
        /// </summary>
        public DataStorageAdminLockCancelTimeoutException(AdminLockLevels lockLevel, string lockPath, string errMsg, Exception innerException) :
            base(lockLevel, lockPath, errMsg, innerException)
        {
        }
        public DataStorageAdminLockCancelTimeoutException(AdminLockLevels lockLevel, string lockPath, string errMsg) :
            this(lockLevel, lockPath, errMsg, null)
        {
        }

        public DataStorageAdminLockCancelTimeoutException()
        {
        }

        public DataStorageAdminLockCancelTimeoutException(string message)
            : base(message)
        {
        }

        public DataStorageAdminLockCancelTimeoutException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected DataStorageAdminLockCancelTimeoutException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }


    // Exception: the lock path contains invalid characters
    public class DataStorageAdminLockInvalidPathException : DataStorageAdminLockException
    {
        /// <summary>
        /// Thrown by validateLockPathAndLevel when a path segment holds a character invalid in a
        /// file name. The path it carries is the normalized form.
        /// </summary>
        public DataStorageAdminLockInvalidPathException(AdminLockLevels lockLevel, string lockPath, string errMsg, Exception innerException) :
            base(lockLevel, lockPath, errMsg, innerException)
        {
        }
        public DataStorageAdminLockInvalidPathException(AdminLockLevels lockLevel, string lockPath, string errMsg) :
            this(lockLevel, lockPath, errMsg, null)
        {
        }

        public DataStorageAdminLockInvalidPathException()
        {
        }

        public DataStorageAdminLockInvalidPathException(string message)
            : base(message)
        {
        }

        public DataStorageAdminLockInvalidPathException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected DataStorageAdminLockInvalidPathException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
