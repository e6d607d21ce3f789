/*
 * Tests ModelLock, which keeps one lock database per model and lock kind. Create makes a database,
 * and Lock, Unlock and UpgradeLockToExclusive then read and rewrite it. Options pass as combined
 * uint flags, and the tests read the pipe-separated line each holder has in the file directly.
 */
using System.IO;
using DataStorageLocks;
using DataStorageLocks.Exceptions;
using DataStorageUtility;
using Xunit;

namespace Security.Tests.Part003
{
    public class ModelLockTests
    {
        /// <summary>
        /// Short names for the uint option flags passed to Lock and for the lock kind most tests
        /// use.
        /// </summary>
        private const uint Read = (uint)ModelLockOption.LockRead;
        private const uint Write = (uint)ModelLockOption.LockWrite;
        private const uint Shared = (uint)ModelLockOption.LockNonExclusiveReadOrWrite;
        private const ModelLockKind Data = ModelLockKind.DATA_CHANGE;

        [Fact]
        public void ACallerCreatesLocksUpgradesAndUnlocksAModelLock()
        {
            string model = TestStorage.NewModel();
            var alice = TestStorage.Token(model, "alice");
            // A Permissions lock database sits in a Permissions folder of the model, while the
            // DATA_CHANGE one sits at the model root.
            string db = Path.Combine(TestStorage.Root, model, "Permissions", "PermissionsLock.lck");
            uint wasLockedFor;
            using (var locks = new ModelLock())
            {
                Assert.True(locks.Create(alice, ModelLockKind.Permissions));
                Assert.Equal("", File.ReadAllText(db));

                // Options are stored as their flag names run together, so Write | Shared is
                // written as "LockWriteLockNonExclusiveReadOrWrite".
                locks.Lock(alice, ModelLockKind.Permissions, Write | Shared);
                Assert.True(locks.IsLocked(alice, ModelLockKind.Permissions));
                Assert.StartsWith("alice|LockWriteLockNonExclusiveReadOrWrite|", File.ReadAllText(db));

                // The upgrade drops the shared flag and leaves LockWrite alone.
                locks.UpgradeLockToExclusive(alice, ModelLockKind.Permissions);
                Assert.Equal(ModelLockOption.LockWrite, locks.Option(alice, ModelLockKind.Permissions));
                Assert.StartsWith("alice|LockWrite|", File.ReadAllText(db));

                locks.Unlock(alice, ModelLockKind.Permissions, out wasLockedFor);
                // The options reported are those held at unlock time, after the upgrade, not the
                // ones first requested.
                Assert.Equal(Write, wasLockedFor);
                Assert.False(locks.IsLocked(alice, ModelLockKind.Permissions));
                Assert.Equal("", File.ReadAllText(db));
            }
        }

        [Fact]
        public void TwoUsersConflictAsTheirLockOptionsSay()
        {
            string model = TestStorage.NewModel();
            var alice = TestStorage.Token(model, "alice");
            var bob = TestStorage.Token(model, "bob");
            var carol = TestStorage.Token(model, "carol");
            uint wasLockedFor;
            using (var locks = new ModelLock())
            {
                // Locking before Create fails because the database does not exist yet.
                Assert.Throws<DataStorageModelLockDBMissingException>(() => locks.Lock(alice, Data, Write));
                locks.Create(alice, Data);

                locks.Lock(alice, Data, Write);
                // Alice's write lock carries no shared flag, so even bob's shared read is refused.
                Assert.Throws<DataStorageModelLockBusyException>(() => locks.Lock(bob, Data, Read | Shared));
                // A holder asking again is refused, whatever option it asks for.
                Assert.Throws<DataStorageModelAlreadyLockedException>(() => locks.Lock(alice, Data, Write));
                Assert.Throws<DataStorageModelAlreadyLockedException>(() => locks.Lock(alice, Data, Read));
                Assert.Throws<DataStorageModelWasNotLockedException>(() => locks.Unlock(bob, Data, out wasLockedFor));
                locks.Unlock(alice, Data, out wasLockedFor);

                locks.Lock(alice, Data, Read | Shared);
                locks.Lock(bob, Data, Read | Shared);
                // Two shared readers coexist, each on a line of its own, but carol's exclusive
                // write is refused while they hold it.
                Assert.Throws<DataStorageModelLockBusyException>(() => locks.Lock(carol, Data, Write));
                Assert.Equal(2, File.ReadAllLines(Path.Combine(TestStorage.Root, model, "DATA_CHANGELock.lck")).Length);
            }
        }

        [Fact]
        public void ABlockedUpgradeHoldsOthersOffUntilItIsRetried()
        {
            string model = TestStorage.NewModel();
            var alice = TestStorage.Token(model, "alice");
            var bob = TestStorage.Token(model, "bob");
            var carol = TestStorage.Token(model, "carol");
            uint wasLockedFor;
            using (var locks = new ModelLock())
            {
                locks.Create(alice, Data);
                // Upgrading needs a lock already held.
                Assert.Throws<DataStorageModelWasNotLockedException>(() => locks.UpgradeLockToExclusive(alice, Data));
                locks.Lock(alice, Data, Write | Shared);
                locks.Lock(bob, Data, Read | Shared);

                // The upgrade fails while bob shares the lock, yet alice's entry already reads
                // LockWrite, and that now refuses carol's shared read as well.
                Assert.Throws<DataStorageModelLockBusyException>(() => locks.UpgradeLockToExclusive(alice, Data));
                Assert.Equal(ModelLockOption.LockWrite, locks.Option(alice, Data));
                Assert.Throws<DataStorageModelLockBusyException>(() => locks.Lock(carol, Data, Read | Shared));

                locks.Unlock(bob, Data, out wasLockedFor);
                // With bob gone, retrying the same upgrade succeeds, and the last field of alice's
                // line then reads "False".
                locks.UpgradeLockToExclusive(alice, Data);
                Assert.EndsWith("|False", File.ReadAllLines(Path.Combine(TestStorage.Root, model, "DATA_CHANGELock.lck"))[0]);
                // An upgrade already made cannot be repeated.
                Assert.Throws<DataStorageModelAlreadyLockedException>(() => locks.UpgradeLockToExclusive(alice, Data));
            }
        }

        [Fact]
        public void UsersUnderDifferentRegionalSettingsReadOneAnothersLocks()
        {
            string model = TestStorage.NewModel();
            var alice = TestStorage.Token(model, "alice");
            using (var locks = new ModelLock())
            {
                locks.Create(alice, Data);
                // Alice's lock is written under ko-KR and bob's under en-US; both locks must be
                // granted, and alice's must still read as held whichever culture wrote the file.
                using (TestStorage.Culture("ko-KR"))
                    locks.Lock(alice, Data, Read | Shared);
                using (TestStorage.Culture("en-US"))
                    locks.Lock(TestStorage.Token(model, "bob"), Data, Read | Shared);
                Assert.True(locks.IsLocked(alice, Data));
            }
        }
    }
}
