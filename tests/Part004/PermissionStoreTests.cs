/*
 * Round-trips each kind of permission store (element, workset, user and request) through the
 * source PermissionSourceUtility creates for the configured medium. Most tests run a second time
 * on the file medium through OnBothMedia. With opens a source on a fresh model's store path, hands
 * it to the test, and always closes and destroys it, so each write and read uses a separate open.
 * Further tests cover raw byte copies, exports, missing and corrupt stores, cleanup of all of a
 * model's stores, and how the SQLite element store tracks updates and deletions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataStorage.Permissions;
using DataStorage.Permissions.Utility;
using DataStorageUtility;
using Xunit;
using static Security.Tests.Part004.FileMedium;
using static Security.Tests.TestStorage;

namespace Security.Tests.Part004
{
    /// <summary>
    /// The permission stores as the service opens them: PermissionSourceUtility's configured source
    /// on the store path of the configured medium. Store tests run on SQLite (the shipped config)
    /// and again on the file medium.
    /// </summary>
    public class PermissionStoreTests
    {
        /// <summary>
        /// The path depends on the medium passed in, here the one configured for the current
        /// application domain.
        /// </summary>
        private static string PathOf(string model, PermissionType type)
        {
            return new DataStoragePermissionsUtils(model, PermissionSourceUtility.PermSourceMedia).getPermissionPath(type);
        }

        /// <summary>
        /// The plain cast throws InvalidCastException if the created source is not the kind the
        /// test asked for.
        /// </summary>
        private static void With<T>(string model, PermissionType type, SourceOption option, bool readOnly, Action<T> use) where T : class, IPermissionSource
        {
            var source = (T)PermissionSourceUtility.createPermissionSource(type);
            // The permissions folder is made first so that a store opened with CreateNew has a
            // folder to go in.
            Directory.CreateDirectory(DataStorageUtils.getModelPermissionsPathUsingModelPath(model));
            source.openPermissionSource(PathOf(model, type), option, readOnly);
            // The finally clause closes and destroys the source even when an assertion inside use
            // throws.
            try { use(source); }
            finally { source.closePermissionSource(); PermissionSourceUtility.destroyPermissionSource(source); }
        }

        private static List<PermissionRecord> ReadElements(string model)
        {
            var read = new List<PermissionRecord>();
            With<IElementPermissionSource>(model, PermissionType.Element, SourceOption.Open, true, s => s.readAll(read));
            // Sorting makes comparisons independent of the order in which the store returns
            // records.
            return read.OrderBy(r => r).ToList();
        }

        [Fact]
        public void ElementStoreRoundTripsAndExports()
        {
            OnBothMedia(() =>
            {
                string model = TestStorage.NewModel();
                var records = new[] { Element(1, 3, 7), Element(2, -1, 8) }.OrderBy(r => r).ToList();
                With<IElementPermissionSource>(model, PermissionType.Element, SourceOption.CreateNew, false, s => s.writeAllRecords(records));
                Assert.Equal(records, ReadElements(model));

                string export = Path.Combine(TestStorage.Root, model, "export.dat");
                // The export is read back with ElementPermissionFileSource on both media, so an
                // export has the file format whichever medium the store uses.
                With<IElementPermissionSource>(model, PermissionType.Element, SourceOption.Open, true, s => Assert.True(s.writeAllRecordsToFile(export)));
                var exported = new List<PermissionRecord>();
                using (var file = new ElementPermissionFileSource())
                {
                    file.openPermissionSource(export, SourceOption.Open, true);
                    file.readAll(exported);
                }
                Assert.Equal(records, exported.OrderBy(r => r));
                // Exporting leaves no ".bak" file beside the export.
                Assert.False(File.Exists(export + ".bak"));
            });
        }

        [Fact]
        public void WorksetStoreRoundTrips()
        {
            OnBothMedia(() =>
            {
                string model = TestStorage.NewModel();
                // Users 1 and 2 each get a workset record with a fresh GUID.
                var records = new[] { 1, 2 }.Select(u => new PermissionRecord(new WorksetElementId(new GUIDValue(Guid.NewGuid())),
                    new WorksetPermissionInfo(new UserId((short)u)))).OrderBy(r => r).ToList();
                var read = new List<PermissionRecord>();
                With<IWorksetPermissionSource>(model, PermissionType.Workset, SourceOption.CreateNew, false, s => s.writeAllRecords(records));
                With<IWorksetPermissionSource>(model, PermissionType.Workset, SourceOption.Open, true, s => s.readAll(read));
                Assert.Equal(records, read.OrderBy(r => r));
            });
        }

        [Fact]
        public void UserStoreRoundTrips()
        {
            OnBothMedia(() =>
            {
                string model = TestStorage.NewModel();
                var users = new UserTable();
                users.addName(new UserName("ann"));
                users.addName(new UserName("bob"));
                UserTable read = null;
                With<IUserPermissionSource>(model, PermissionType.User, SourceOption.CreateNew, false, s => s.writeUserTable(users));
                With<IUserPermissionSource>(model, PermissionType.User, SourceOption.Open, true, s => s.readUserTable(out read));
                Assert.Equal(users.getAllNames(), read.getAllNames());
                UserName name;
                // UserId.NoOne has no name in the table.
                Assert.False(read.getName(UserId.NoOne, out name));
            });
            // Runs once, in this domain: "ann" is three UTF-8 bytes, and the count is 4, one more
            // than the text.
            Assert.Equal(4, new UserName("ann").serializationByteCount(System.Text.Encoding.UTF8));
        }

        private static ElementPermissionRequest Request(Guid id)
        {
            // Only the GUID differs between requests built here; each has user 1, time stamp 100
            // and the same single element id.
            return new ElementPermissionRequest(new PermissionRequestId(new GUIDValue(id)), new UserId(1), new TimeStamp(100UL),
                new InvariantElementIdSet(new List<PermissionElementId> { Element(5, 1, 1).PermElementId }));
        }

        [Fact]
        public void RequestStoreRoundTripsAndRefusesADuplicateId()
        {
            OnBothMedia(() =>
            {
                string model = TestStorage.NewModel();
                var requests = new List<ElementPermissionRequest> { Request(Guid.NewGuid()), Request(Guid.NewGuid()) };
                // A request with an empty element id set must round-trip as well.
                requests.Add(new ElementPermissionRequest(new PermissionRequestId(new GUIDValue(Guid.NewGuid())), new UserId(2), new TimeStamp(100UL), new InvariantElementIdSet()));
                With<IRequestPermissionSource>(model, PermissionType.Request, SourceOption.CreateNew, false, s => s.writeAll(requests));
                // The store is opened writable, and two requests that share the id Guid.Empty are
                // refused with ArgumentException.
                With<IRequestPermissionSource>(model, PermissionType.Request, SourceOption.Open, false, s =>
                    Assert.Throws<ArgumentException>(() => s.writeAll(new List<ElementPermissionRequest> { Request(Guid.Empty), Request(Guid.Empty) })));
                var read = new List<ElementPermissionRequest>();
                With<IRequestPermissionSource>(model, PermissionType.Request, SourceOption.Open, true, s => s.readAll(read));
                // No sorting is done, so requests come back in the order written, and the refused
                // write has left the first three as they were.
                Assert.Equal(requests, read);
            });

            // Runs once, in this domain. TZ is changed and TimeZoneInfo's cached data cleared so
            // that the local zone is read anew. The creation stamp of a placed request must still
            // lie within 60 of the stamp made from DateTime.UtcNow. The finally clause restores TZ
            // even on failure, and setting null removes it again if it was unset.
            string zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            TimeZoneInfo.ClearCachedData();
            try
            {
                ulong now = new TimeStamp(DateTime.UtcNow).asUlong();
                With<IRequestPermissionSource>(TestStorage.NewModel(), PermissionType.Request, SourceOption.CreateNew, false, s =>
                    Assert.InRange(new RequestManager(s).placeRequest(Request(Guid.Empty).ElementIdSet, new UserId(1)).CreationTimeStamp.asUlong(), now - 60, now + 60));
            }
            finally { Environment.SetEnvironmentVariable("TZ", zone); TimeZoneInfo.ClearCachedData(); }
        }

        [Fact]
        public void RawBytesOfAStoreCarryItsRecords()
        {
            OnBothMedia(() =>
            {
                // copy is a second fresh model that receives the raw bytes of model's element
                // store.
                string model = TestStorage.NewModel(), copy = TestStorage.NewModel();
                var records = new List<PermissionRecord> { Element(1, 3, 7) };
                With<IElementPermissionSource>(model, PermissionType.Element, SourceOption.CreateNew, false, s => s.writeAllRecords(records));
                byte[] bytes;
                using (var raw = new BinaryPermissionFileSource())
                {
                    raw.openPermissionSource(PathOf(model, PermissionType.Element), SourceOption.Open, true);
                    // The bytes are taken with BinaryPermissionFileSource on both media and
                    // written to the copy's store path; reading the copy through the normal
                    // element source gives back the same records.
                    bytes = raw.readAllBytes();
                }
                Directory.CreateDirectory(DataStorageUtils.getModelPermissionsPathUsingModelPath(copy));
                using (var raw = new BinaryPermissionFileSource())
                {
                    raw.openPermissionSource(PathOf(copy, PermissionType.Element), SourceOption.CreateNew, false);
                    raw.writeAllBytes(bytes);
                }
                Assert.Equal(records, ReadElements(copy));
            });
        }

        [Fact]
        public void AMissingStoreOpenedWithOpenIsNotFound()
        {
            OnBothMedia(() =>
            {
                string model = TestStorage.NewModel();
                var source = PermissionSourceUtility.createPermissionSource(PermissionType.Element);
                // Open does not create a missing store, and the source stays unopened after the
                // failure.
                Assert.Throws<PermissionSourceNotFoundException>(() => source.openPermissionSource(PathOf(model, PermissionType.Element), SourceOption.Open, true));
                Assert.False(source.IsOpened);
                // BinaryPermissionFileSource refuses a missing path the same way.
                Assert.Throws<PermissionSourceNotFoundException>(() => new BinaryPermissionFileSource().openPermissionSource(PathOf(model, PermissionType.User), SourceOption.Open, true));
            });
        }

        [Fact]
        public void AStoreAndAnExportNamedWithoutAFolderAreMadeInTheCurrentFolder()
        {
            OnBothMedia(() =>
            {
                // current is kept so the process-wide current directory can be restored in
                // finally.
                string model = TestStorage.NewModel(), current = Environment.CurrentDirectory;
                var source = (IElementPermissionSource)PermissionSourceUtility.createPermissionSource(PermissionType.Element);
                Environment.CurrentDirectory = DataStorageUtils.getModelStoragePathUsingModelPath(model);
                try
                {
                    // "store" and "export.dat" name no folder, so both are made in the model's
                    // storage folder, which is the current directory here.
                    source.openPermissionSource("store", SourceOption.CreateNew, false);
                    source.writeAllRecords(new[] { Element(1, 3, 7) });
                    Assert.True(source.writeAllRecordsToFile("export.dat"));
                    Assert.True(File.Exists("store") && File.Exists("export.dat"));
                }
                finally { source.closePermissionSource(); Environment.CurrentDirectory = current; }
            });
        }

        [Fact]
        public void CleanupFreesElementsAndEmptiesTheOtherStores()
        {
            // Runs only on the configured medium, not through OnBothMedia.
            string model = TestStorage.NewModel();
            var records = new[] { Element(1, 3, 7), Element(2, 4, 7) }.OrderBy(r => r).ToList();
            var users = new UserTable();
            users.addName(new UserName("ann"));
            With<IElementPermissionSource>(model, PermissionType.Element, SourceOption.CreateNew, false, s => s.writeAllRecords(records));
            With<IWorksetPermissionSource>(model, PermissionType.Workset, SourceOption.CreateNew, false, s => s.writeAllRecords(
                new[] { new PermissionRecord(new WorksetElementId(new GUIDValue(Guid.NewGuid())), new WorksetPermissionInfo(new UserId(3))) }));
            With<IUserPermissionSource>(model, PermissionType.User, SourceOption.CreateNew, false, s => s.writeUserTable(users));
            With<IRequestPermissionSource>(model, PermissionType.Request, SourceOption.CreateNew, false, s => s.writeAll(new[] { Request(Guid.NewGuid()) }));

            // Cleanup keeps every element id but frees each element to UserId.NoOne, and leaves
            // the workset, user and request stores empty.
            PermissionSourceUtility.cleanupAllPermissions(model);

            Assert.Equal(records.Select(r => r.PermElementId), ReadElements(model).Select(r => r.PermElementId));
            Assert.All(ReadElements(model), r => Assert.True(r.PermInfo.UserId.isNoOne()));
            foreach (PermissionType type in new[] { PermissionType.Workset, PermissionType.User, PermissionType.Request })
                With<IPermissionSource>(model, type, SourceOption.Open, true, s => Assert.True(s.IsEmpty));
        }

        [Fact]
        public void ACorruptStoreIsReportedAndCleanupDeletesTheFileStores()
        {
            OnBothMedia(() =>
            {
                // A proper user store is written so the same source can be opened on it after the
                // element store fails.
                string model = TestStorage.NewModel();
                With<IUserPermissionSource>(model, PermissionType.User, SourceOption.CreateNew, false, s => s.writeUserTable(new UserTable()));
                // Overwrites the element store path with 500 copies of one byte, so the store is
                // not in a readable form.
                File.WriteAllBytes(PathOf(model, PermissionType.Element), Enumerable.Repeat((byte)7, 500).ToArray());
                var source = (IElementPermissionSource)PermissionSourceUtility.createPermissionSource(PermissionType.Element);
                // ThrowsAny covers both places the failure may show up: at open or at the first
                // read.
                Assert.ThrowsAny<PermissionSourceException>(() =>
                {
                    source.openPermissionSource(PathOf(model, PermissionType.Element), SourceOption.Open, true);
                    source.readAll(new List<PermissionRecord>());
                });
                // After the failure, the same source object is closed and opened again on the user
                // store without error.
                source.closePermissionSource();
                source.openPermissionSource(PathOf(model, PermissionType.User), SourceOption.Open, true);
                source.closePermissionSource();

                // SQLite reports a file that is no database as an open failure, which cleanup passes on.
                if (PermissionSourceUtility.PermSourceMedia != PermissionSourceMedia.File)
                    return;
                // On the file medium, cleanup removes both store files, the corrupt one included.
                PermissionSourceUtility.cleanupAllPermissions(model);
                Assert.False(File.Exists(PathOf(model, PermissionType.Element)));
                Assert.False(File.Exists(PathOf(model, PermissionType.User)));
            });
        }

        [Fact]
        public void ElementUpdatesMergeAndSoftDeleteOnSQLite()
        {
            // Runs once, on the shipped SQLite configuration.
            string model = TestStorage.NewModel();
            PermissionRecord held = Element(1, 3, 5), free = Element(2, -1, 5), gone = Element(3, -1, 5);
            With<IElementPermissionSource>(model, PermissionType.Element, SourceOption.CreateNew, false, s => s.writeAllRecords(new[] { held, free, gone }));
            var released = new PermissionRecord(held.PermElementId, new ElementPermissionInfo(UserId.NoOne, new EpisodeId(9)));
            var added = Element(4, 2, 9);
            // Passes released and added as the first list, null as the second and gone as the
            // third.
            With<IElementPermissionSource>(model, PermissionType.Element, SourceOption.Open, false,
                s => s.writeUpdatedRecords(new[] { released, added }, null, new[] { gone }));

            // A full read shows held replaced by released, free kept, added present and gone no
            // longer listed.
            Assert.Equal(new[] { released, free, added }.OrderBy(r => r), ReadElements(model));
            var checkedOut = new List<PermissionRecord>();
            var updated = new List<PermissionRecord>();
            var deleted = new List<InvariantElementId>();
            // Asked from episode 4, the store reports added as checked out, released and free as
            // updated, and gone, though missing from a full read, among the deleted ids.
            With<IElementPermissionSource>(model, PermissionType.Element, SourceOption.Open, true,
                s => s.readUpdatedRecords(new EpisodeId(4), checkedOut, updated, deleted));
            Assert.Equal(new[] { added }, checkedOut);
            Assert.Equal(new[] { released, free }.OrderBy(r => r), updated.OrderBy(r => r));
            Assert.Equal(new[] { gone.PermElementId }, deleted);
        }
    }
}
