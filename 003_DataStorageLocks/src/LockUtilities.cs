namespace DataStorageLocks {
    using System;
    using System.Linq;

    using DataStorageDataContract;
    using DataStorageUtility;
    using DataStorageUtility.Logging;
    using DataStorageLocks.Exceptions;
    using DataStorageLocks.LockDatabases;

    using System.Threading;
    using System.IO;

    public static class LockUtilities {
        /// <summary>
        /// All lock bits of the mask must be set for true, not just any one of them.
        /// </summary>
        public static bool IsModelLockForWrite(uint lockOption) {
            // We assume that all enum values (all constants in ModelLockOption which
            // evaluates to a uint) are bit masks...
            return ((lockOption & (uint) ModelLockOption.LockWrite) ==
                (uint) ModelLockOption.LockWrite);
        }

        public static bool IsModelLockForRead(uint lockOption) {
            // We assume that all enum values (all constants in ModelLockOption which
            // evaluates to a uint) are bit masks...
            return ((lockOption & (uint) ModelLockOption.LockRead) ==
                (uint) ModelLockOption.LockRead);
        }

        //To test whether one or more of the ModelLockOption bits are set...
        public static bool IsModelLockForReadOrWrite(uint lockOption) {
            return ((lockOption & (uint) ModelLockOption.LockRead) != 0 ||
                (lockOption & (uint) ModelLockOption.LockWrite) != 0);
        }

        /// <summary>
        /// Any nonzero option without the non-exclusive bit counts as exclusive, including one with
        /// only non-lock bits set.
        /// </summary>
        public static bool IsModelLockExclusive(uint lockOption) {
            // Note that a lockOption of 0 - that is LockNone - 
            // is considered an exclusive model lock,
            // even though it does not really lock anything.
            return (lockOption != (uint) ModelLockOption.LockNone &&
                (lockOption & (uint) ModelLockOption.LockNonExclusiveReadOrWrite) == 0);
        }

        public static bool IsModelLockNonExclusive(uint lockOption) {
            return ((lockOption & (uint) ModelLockOption.LockNonExclusiveReadOrWrite) != 0);
        }

        public static uint ConvertModelLockOptionToExclusive(uint lockOption) {
            if (IsModelLockNonExclusive(lockOption)) {
                // Remove the non-exclusive lock.
                lockOption ^= (uint)ModelLockOption.LockNonExclusiveReadOrWrite;
            }

            return lockOption;
        }

        /// <summary>
        /// Only the read and write bits are compared; when the desired option has neither, the
        /// result is always false.
        /// </summary>
        public static bool IsDesiredModelLockEquivalentToLockOption(
        uint desiredLockOption,
        uint presentLockOption) {
            // In checking for an existing compatible model lock, we do 
            // not examine the non-lock bits (save the non-exclusive bit),
            // that live in the present lock option...
            if (IsModelLockForRead(desiredLockOption)) {
                // The desired lock is for read; is an existing read or 
                // write model lock present? (write locks need to lock read)...
                return (IsModelLockForReadOrWrite(presentLockOption));
            }
            else {
                // The desired lock is for write; is an existing
                // write model lock present?
                return (IsModelLockForWrite(desiredLockOption) &&
                    IsModelLockForWrite(presentLockOption));
            }
        }

        public static bool IsAdminLockForWrite(AdminLockOptions lockOption) {
            bool isForWrite;

            // Only the exact LockReadWrite value counts as write; combined or other values return
            // false.
            if (lockOption == AdminLockOptions.LockReadWrite) {
                isForWrite = true;
            }
            else {
                isForWrite = false;
            }

            return isForWrite;
        }

        public static bool IsAdminLockForReadOnly(AdminLockOptions lockOption) {
            bool isForReadOnly;

            // Only the exact LockRead value counts as read-only.
            if (lockOption == AdminLockOptions.LockRead) {
                isForReadOnly = true;
            }
            else {
                isForReadOnly = false;
            }

            return isForReadOnly;
        }

        public static bool IsAdminLockCompatibleWithModelLock(
        AdminLockOptions adminLockOption,
        uint modelLockOption,
        ModelLockKind modelLockKind) {
            bool isCompatible = false;

            bool isAdminLockForReadOnly = IsAdminLockForReadOnly(adminLockOption);
            // The result is true when the write bit is clear, so a read-only admin lock accepts
            // every model lock without write, and any model lock of the ReadOptimizedVersion kind.
            bool isModelLockNotForWrite = !IsModelLockForWrite(modelLockOption);

            if (isAdminLockForReadOnly) {
                if (isModelLockNotForWrite) {
                    isCompatible = true;
                }

                if (modelLockKind == ModelLockKind.ReadOptimizedVersion) {
                    isCompatible = true;
                }
            }

            return isCompatible;
        }

        public static string LockOptionToString(uint lockOption) {
            string lockOptionStr = null;

            // Use reflection to iterate over the static const 
            // members of the ModelLockOption class...
            Type type = typeof(ModelLockOption);
            System.Reflection.FieldInfo[] fields =
                type.GetFields(System.Reflection.BindingFlags.Static
                    | System.Reflection.BindingFlags.Public);

            foreach (System.Reflection.FieldInfo field in fields) {
                // Get the const field's value and evaluate it...
                int fieldValue = (int)field.GetValue(type);

                if (fieldValue != 0 &&
                    (lockOption & fieldValue) == fieldValue) {
                    // Matching names are joined with no separator, so each set flag appears in
                    // field order; with no flag set the result stays null rather than empty.
                    lockOptionStr += field.Name;
                }
            }

            return lockOptionStr;
        }

        public static uint StringToLockOption(string lockOptionString) {
            uint lockOption = 0;

            // Use reflection to iterate over the static const 
            // fields of the ModelLockOption class...
            Type type = typeof(ModelLockOption);
            System.Reflection.FieldInfo[] fields =
                type.GetFields(System.Reflection.BindingFlags.Static
                    | System.Reflection.BindingFlags.Public);

            foreach (System.Reflection.FieldInfo field in fields) {
                // Check if the lock option string contains the const
                // field's name...
                if (lockOptionString.Contains(field.Name)) {
                    lockOption |= (uint)(int)field.GetValue(type);
                }
            }

            return lockOption;
        }

        /// <summary>
        /// Throws when the model folder is missing. Creation is serialized across processes by a
        /// fixed named mutex shared by all models.
        /// </summary>
        public static void CreateLockFileIfMissing(
        ServiceModelSessionToken sessionToken,
        ModelLockKind lockKind) {
            Mutex lockDBCreationMutex = null;

            try {
                // if model folder does not exist, there is nothing to do...
                string modelPath = DataStorageUtils.getModelStoragePathUsingModelPath(sessionToken.ModelPath);

                if (!DataStorageUtils.isModelFolder(modelPath)) {
                    throw new DataStorageModelMissingException(sessionToken.ModelPath,
                        "Model missing.");
                }

                string lockDBPath =
                    LockDBUtilities.GetModelLockDBPath(sessionToken.ModelPath, lockKind);

                if (!File.Exists(lockDBPath)) {
                    string lockName = "CentralModel_LockMutex";

                    lockDBCreationMutex = DataStorageUtils.getMutexWithGivenName(lockName);

                    // Without the mutex creation could race, so the call fails instead of creating
                    // the file unguarded.
                    if (lockDBCreationMutex == null) {
                        LogUtility.logComment("ERROR: Was unable to get mutex with name: " + lockName);
                        throw new DataStorageModelLockDBMissingException(sessionToken.ModelPath,
                            lockKind, String.Empty);
                    }

                    // The file check is repeated after WaitOne because another holder of the mutex
                    // may have created the lock file while this call waited; only then is Create
                    // run.
                    lockDBCreationMutex.WaitOne();

                    if (!File.Exists(lockDBPath)) {
                        ModelLock centralModelLock = new ModelLock();
                        centralModelLock.Create(sessionToken, lockKind);
                    }
                }
            }
            finally {
                if (lockDBCreationMutex != null) {
                    lockDBCreationMutex.ReleaseMutex();
                }
            }
        }
    }
}
