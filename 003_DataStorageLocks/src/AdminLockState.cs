namespace DataStorageLocks
{
    using System;
    using LockDatabases;

    /// <summary>
    /// Contains information about an admin lock.
    /// </summary>
    public class AdminLockState
    {
        /// <summary>
        /// The admin's lock level
        /// </summary>
        public AdminLockLevels LockLevel { get; private set; }

        /// <summary>
        /// The relative path that is the subject of the lock
        /// </summary>
        public string LockPath { get; private set; }

        /// <summary>
        /// Lock options
        /// </summary>
        public AdminLockOptions LockOption { get; private set; }

        /// <summary>
        /// The time of the lock.
        /// </summary>
        public DateTime TimeStamp { get; private set; }
        
        /// <summary>
        /// The status of the admin lock
        /// </summary>
        public LockStatus Status { get; private set; }

        /// <summary>
        /// Initializes a new instance of the AdminLockState class.
        /// </summary>
        /// <param name="rec">The record to base this state object on.</param>
        internal AdminLockState(AdminLockRecord rec)
        {
            // Every value is copied from the record once, here, and the setters are private, so
            // the state never changes after construction. A null record throws here.
            this.LockLevel = rec.LockLevel;
            this.LockPath = rec.LockPath;
            this.LockOption = rec.LockOption;
            // The time is taken from the record rather than the clock, so it reports when the
            // record says the lock was set, not when this object was built.
            this.TimeStamp = rec.TimeStamp;
            this.Status = rec.Status;
        }
    }
}
