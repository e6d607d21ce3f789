using System;
using System.Collections.Generic;
using System.Text;

namespace DataStorageLocks.LockDatabases
{
    //Collects info on an admin lock
    public class AdminLockRecord
    {
        //The Lock's path
        public string LockPath
        {
            get;
            private set;
        }

        //The Lock's Level
        public AdminLockLevels LockLevel
        {
            get;
            private set;
        }

        //The Lock's Option
        public AdminLockOptions LockOption
        {
            get;
            private set;
        }

        //The Lock's timestamp
        public DateTime TimeStamp
        {
            get;
            private set;
        }

        //The Lock's status (active or pending)
        public LockStatus Status
        {
            get;
            private set;
        }

        /// <summary>
        /// Values are taken as given and never change afterwards, since every setter is private.
        /// </summary>
        public AdminLockRecord(string lockPath, AdminLockLevels lockLevel, AdminLockOptions lockOption, DateTime timeStamp, LockStatus status)
        {
            LockPath = lockPath;
            LockLevel = lockLevel;
            LockOption = lockOption;
            TimeStamp = timeStamp;
            Status = status;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            // Fields are joined by "|" in a fixed order: path, level, option, time, status.
            // TimeStamp uses the current culture's format, so the text differs between machines.
            sb.AppendFormat("{0}|{1}|{2}|{3}|{4}", LockPath, Enum.GetName(typeof(AdminLockLevels), LockLevel),
                Enum.GetName(typeof(AdminLockOptions), LockOption), TimeStamp.ToString(), Enum.GetName(typeof(LockStatus), Status));

            return sb.ToString(0, sb.Length);
        }

        public override bool Equals(object obj)
        {
            if (obj is AdminLockRecord)
            {
                AdminLockRecord rec = (AdminLockRecord)obj;
                // Only path and level decide equality; option, time and status are ignored, so an
                // active and a pending lock on the same path and level count as the same lock.
                // Path matching ignores case under the current culture.
                return (
                    this.LockPath.Equals(rec.LockPath, StringComparison.CurrentCultureIgnoreCase) &&
                    (this.LockLevel == rec.LockLevel))
                    ;
            }
            else
            {
                // Reached for null and for other types; falls back to reference equality, which is
                // false for both.
                return base.Equals(obj);
            }
        }

        public override int GetHashCode()
        {
            // Must agree with Equals: lowering the path makes paths differing only in case hash
            // alike. For example "A/b" with level name "X" hashes the text "a/b|x".
            return (LockPath + "|" + Enum.GetName(typeof(AdminLockLevels), LockLevel)).ToLower().GetHashCode();
        }
    }

    /// <summary>
    /// Compares admin lock records by lock path and lock level
    /// </summary>
    internal class AdminLockRecordEqualityComparer : IEqualityComparer<AdminLockRecord>
    {
        /// <summary>
        /// Returns true if both records have the same lock path and lock level
        /// </summary>
        /// <param name="recX"></param>
        /// <param name="recY"></param>
        /// <returns></returns>
        public bool Equals(AdminLockRecord recX, AdminLockRecord recY)
        {
            // If either are null, compare to see if they are the same object
            if (recX == null || recY == null)
            {
                // return true if both are null.  false if only one is null.
                return (recX == null && recY == null);
            }

            // Both are non-null here, so this uses AdminLockRecord.Equals, matching path and
            // level.
            return (recX.Equals(recY));

        }

        public int GetHashCode(AdminLockRecord rec)
        {
            // Throws if rec is null, unlike Equals, which accepts nulls.
            return rec.GetHashCode();
        }

    }

}
