/*
 * Tests AdminLock, which records server, folder and model locks in an AdminLock.lck file under the
 * storage root, against the per-model ModelLock databases. Each test creates models through
 * TestStorage and gives them lock databases held by alice. It then takes, checks, cancels and
 * releases admin locks, reading the database back both as raw lines and through AllRecords. An
 * admin lock waits while conflicting model locks are held; once granted, it refuses model locks
 * and other admin locks that overlap it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DataStorageLocks;
using DataStorageLocks.Exceptions;
using DataStorageLocks.LockDatabases;
using DataStorageUtility;
using Xunit;

namespace Security.Tests.Part003
{
    /// <summary>
    /// Each test gets a storage root of its own: a server lock waits on every model below the
    /// root, and the admin lock database there must not hold other tests' locks.
    /// </summary>
    public class AdminLockTests : IDisposable
    {
        /// <summary>
        /// xunit builds a new instance for each test, so each test gets a root folder named by a
        /// fresh GUID; the setting is disposed with the instance.
        /// </summary>
        private readonly IDisposable mRoot = TestStorage.Setting("DefaultStoragePath", "TestStorage/Admin" + Guid.NewGuid().ToString("N"));

        public void Dispose() { mRoot.Dispose(); }

        /// <summary>
        /// Creates a model under folder and one lock database of each given kind through alice's
        /// token; with no kinds given, the model has no lock databases.
        /// </summary>
        private static string NewLockedModel(string folder, params ModelLockKind[] kinds)
        {
            string model = TestStorage.NewModel(folder);
            using (var locks = new ModelLock())
                foreach (ModelLockKind kind in kinds)
                    locks.Create(TestStorage.Token(model, "alice"), kind);
            return model;
        }

        private static string[] DbLines()
        {
            // Keeps the first, second and fourth pipe-separated fields of each line, so
            // "*|LockRead|x|Locked" becomes "*|LockRead|Locked"; a line with fewer than four
            // fields throws.
            return File.ReadAllLines(Path.Combine(TestStorage.Root, "AdminLock.lck")).Select(l => l.Split('|')[0] + "|" + l.Split('|')[1] + "|" + l.Split('|')[3]).ToArray();
        }

        [Fact]
        public void AnAdminLocksListsAndUnlocksTheServerAFolderAndAModel()
        {
            string inFolder = NewLockedModel("F", ModelLockKind.DATA_CHANGE, ModelLockKind.PERMANENT);
            string model = NewLockedModel("G", ModelLockKind.DATA_CHANGE, ModelLockKind.PERMANENT);
            using (var admin = new AdminLock())
            {
                admin.lockServer(AdminLockOptions.LockRead);
                // A server lock is stored under the path "*".
                Assert.Equal(new[] { "*|LockRead|Locked" }, DbLines());
                Assert.Equal(AdminLockLevels.ServerLock, admin.checkLockState(AdminLockLevels.ServerLock, "", null, null).LockLevel);
                admin.unlockServer();

                admin.lockFolder("F", AdminLockOptions.LockReadWrite, false);
                admin.lockModel(model, AdminLockOptions.LockRead, false);
                // Stored paths end in a separator, "/" for the folder and a backslash for the
                // model, while AllRecords gives them without it.
                Assert.Equal(new[] { "F/|LockReadWrite|Locked", model + "\\|LockRead|Locked" }, DbLines());
                Assert.Equal(new[] { "F FolderLock Locked", model + " ModelLock Locked" },
                    admin.AllRecords().Select(r => r.LockPath + " " + r.LockLevel + " " + r.Status));

                var ancestors = new List<AdminLockState>();
                // The model in F holds no admin lock of its own, so the result is null, but the
                // list receives the lock on its ancestor folder F.
                Assert.Null(admin.checkLockState(AdminLockLevels.ModelLock, inFolder, ancestors, null));
                Assert.Equal("F", ancestors.Single().LockPath);
                Assert.Equal(LockStatus.Locked, admin.checkLockState(AdminLockLevels.ModelLock, model, null, null).Status);

                admin.unlockFolder("F", false);
                admin.unlockModel(model, false);
                Assert.Empty(DbLines());

                admin.lockFolder("F", AdminLockOptions.LockRead, false);
                // Rebuilding drops the folder lock just taken and leaves no records.
                admin.rebuildLockDb();
                Assert.Empty(admin.AllRecords());
            }
        }

        [Fact]
        public void AModelLockHeldKeepsAnAdminLockWaitingUntilItIsCancelled()
        {
            // ModelLock and ItemLock databases are created too, because alice takes a model lock
            // here and an item lock later.
            string model = NewLockedModel("", ModelLockKind.DATA_CHANGE, ModelLockKind.PERMANENT, ModelLockKind.ModelLock, ModelLockKind.ItemLock);
            var alice = TestStorage.Token(model, "alice");
            // Disposing this ModelLock leaves alice's locks in their databases, and the admin lock
            // below still finds them held.
            using (var locks = new ModelLock())
            {
                locks.Lock(alice, ModelLockKind.DATA_CHANGE, (uint)ModelLockOption.LockWrite);
                locks.Lock(alice, ModelLockKind.ModelLock, (uint)ModelLockOption.LockRead);
            }

            using (var admin = new AdminLock())
            using (var locks = new ModelLock())
            {
                // Runs on another thread because this lockModel waits while alice's locks are
                // held; here it ends only when cancelled.
                Task waiting = Task.Run(() => { using (var other = new AdminLock()) other.lockModel(model, AdminLockOptions.LockRead, false); });
                // Polls until the pending record appears; the IsCompleted check ends the loop if
                // the task fails before it writes one.
                while (admin.checkLockState(AdminLockLevels.ModelLock, model, null, null) == null && !waiting.IsCompleted)
                    Thread.Sleep(50);
                Assert.Equal(LockStatus.Locking, admin.checkLockState(AdminLockLevels.ModelLock, model, null, null).Status);
                // While the admin lock is pending, an item lock is still granted to a holder of the model lock.
                locks.Lock(alice, ModelLockKind.ItemLock, (uint)ModelLockOption.LockWrite);
                // Bob holds no model lock, so his item lock is refused while the admin lock is
                // pending.
                Assert.Throws<DataStorageAdminLockBusyException>(() => locks.Lock(TestStorage.Token(model, "bob"), ModelLockKind.ItemLock, (uint)ModelLockOption.LockWrite));

                admin.cancelLockModel(model);
                // Wait wraps the exception thrown on the task's thread in an AggregateException.
                var e = Assert.Throws<AggregateException>(() => waiting.Wait());
                Assert.IsType<DataStorageAdminLockCancelException>(e.InnerException);
                Assert.Empty(admin.AllRecords());
            }
        }

        [Fact]
        public void AdminLocksBlockModelLocksAndOneAnother()
        {
            string model = NewLockedModel("F", ModelLockKind.DATA_CHANGE, ModelLockKind.PERMANENT);
            var bob = TestStorage.Token(model, "bob");
            using (var admin = new AdminLock())
            using (var locks = new ModelLock())
            {
                admin.lockModel(model, AdminLockOptions.LockRead, false);
                // Bob can still take a read lock on the data under an admin read lock, but his
                // write lock is refused.
                locks.Lock(bob, ModelLockKind.DATA_CHANGE, (uint)ModelLockOption.LockRead);
                Assert.Throws<DataStorageAdminLockBusyException>(() => locks.Lock(bob, ModelLockKind.DATA_CHANGE, (uint)ModelLockOption.LockWrite));
                // F contains the locked model, so a folder lock on it overlaps the model lock.
                Assert.Throws<DataStorageAdminAlreadyLockedException>(() => admin.lockFolder("F", AdminLockOptions.LockRead, false));
                // The same model spelled with backslashes counts as already locked.
                Assert.Throws<DataStorageAdminAlreadyLockedException>(() => admin.lockModel(model.Replace('/', '\\'), AdminLockOptions.LockRead, false));
                Assert.Throws<DataStorageAdminAlreadyLockedException>(() => admin.lockServer(AdminLockOptions.LockRead));
                // Cancelling a lock that has already been granted is refused.
                Assert.Throws<DataStorageAdminAlreadyLockedException>(() => admin.cancelLockModel(model));
                admin.unlockModel(model, false);
                locks.Lock(bob, ModelLockKind.DATA_CHANGE, (uint)ModelLockOption.LockWrite);
            }
        }

        [Fact]
        public void BadTargetsAndWhatIsNotLockedAreRefused()
        {
            // No kinds are given, so this model has no lock databases, and locking it fails below
            // with DataStorageModelLockDBMissingException.
            string model = NewLockedModel("F");
            Directory.CreateDirectory(Path.Combine(TestStorage.Root, model, "Sub"));
            using (var admin = new AdminLock())
            {
                // A folder that is a model or lies inside one cannot take a folder lock, and a
                // folder cannot take a model lock.
                Assert.Throws<DataStorageAdminLockFolderIsModelException>(() => admin.lockFolder(model, AdminLockOptions.LockRead, false));
                Assert.Throws<DataStorageAdminLockFolderIsModelSubFolderException>(() => admin.lockFolder(model + "/Sub", AdminLockOptions.LockRead, false));
                Assert.Throws<DataStorageAdminLockModelIsFolderException>(() => admin.lockModel("F", AdminLockOptions.LockRead, false));
                Assert.Throws<DataStorageAdminLockPathNotExistException>(() => admin.lockModel("F/missing.model", AdminLockOptions.LockRead, false));
                Assert.Throws<DataStorageAdminLockPathNotExistException>(() => admin.lockFolder("missing", AdminLockOptions.LockRead, false));
                Assert.Throws<DataStorageModelLockDBMissingException>(() => admin.lockModel(model, AdminLockOptions.LockRead, false));
                // Unlocking or cancelling what was never locked throws, and none of the refused
                // calls leaves a record.
                Assert.Throws<DataStorageAdminWasNotLockedException>(() => admin.unlockModel(model, false));
                Assert.Throws<DataStorageAdminWasNotLockedException>(() => admin.cancelLockFolder("F"));
                Assert.Empty(admin.AllRecords());
            }
        }

        [Fact]
        public void AModelLockDatabaseAllowedMissingIsSkippedAndTheOtherStillRead()
        {
            string noData = NewLockedModel("", ModelLockKind.PERMANENT);
            string noPerm = NewLockedModel("", ModelLockKind.DATA_CHANGE);
            using (var locks = new ModelLock())
                locks.Lock(TestStorage.Token(noPerm, "alice"), ModelLockKind.DATA_CHANGE, (uint)ModelLockOption.LockRead);
            using (var admin = new AdminLock())
            {
                // With true as the last argument, the lock goes ahead even though a database is
                // missing. noData has only a PERMANENT database and noPerm only DATA_CHANGE, where
                // alice's read lock does not stop an admin read lock.
                admin.lockModel(noData, AdminLockOptions.LockReadWrite, true);
                admin.lockModel(noPerm, AdminLockOptions.LockRead, true);
                Assert.Equal(2, admin.AllRecords().Count(r => r.Status == LockStatus.Locked));
            }
        }

        [Fact]
        public void AdminsUnderDifferentRegionalSettingsReadOneAnothersLocks()
        {
            using (var admin = new AdminLock())
            {
                // The lock is written under one culture and its time is parsed under another; the
                // parsed time must fall within the last minute.
                using (TestStorage.Culture("ko-KR"))
                    admin.lockServer(AdminLockOptions.LockRead);
                using (TestStorage.Culture("en-US"))
                    Assert.InRange(admin.checkLockState(AdminLockLevels.ServerLock, "", null, null).TimeStamp, DateTime.Now.AddMinutes(-1), DateTime.Now);
            }
        }
    }
}
