namespace DataStorageLocks.LockDatabases {
    using DataStorage.Permissions;
    using System;
    using System.Globalization;

    /// <summary>
    /// Immutable snapshot of one model lock holder; all properties are set only by the constructor.
    /// </summary>
    public class ModelLockRecord {
        public UserName UserName { get; private set; }
        public uint Option { get; private set; }
        public DateTime TimeStamp { get; private set; }
        public bool IsUpgrading { get; private set; }

        public ModelLockRecord(UserName userName, uint option, DateTime timeStamp, bool isUpgrading) {
            UserName = userName;
            Option = option;
            TimeStamp = timeStamp;
            IsUpgrading = isUpgrading;
        }

        /// <summary>
        /// Prints user, flag names, timestamp and upgrade state separated by pipes; the timestamp
        /// is in the invariant culture's format, the same under every culture, and an option with
        /// no flags leaves an empty field.
        /// </summary>
        public override string ToString() {
            return string.Format("{0}|{1}|{2}|{3}",
                                            UserName.asString(),
                                            LockUtilities.LockOptionToString(Option),
                                            TimeStamp.ToString(CultureInfo.InvariantCulture),
                                            IsUpgrading.ToString()
                );
        }
    }
}
