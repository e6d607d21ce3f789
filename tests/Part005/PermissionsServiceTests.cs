/*
 * Runs the permissions service's operations through IPermissionsCentralService, each call on its
 * own disposed service object, so everything a test checks has to survive in the model's stores
 * between calls. Seed builds a shared starting model: it creates the permissions, locks them as
 * alice, writes users, elements, one workset and an empty request list, then commits and unlocks.
 * Most tests then take the lock, write, commit and read back through Elements or a matching read,
 * comparing lists through Sorted so record order doesn't matter. Fault unwraps typed WCF faults.
 * The last test runs the same contract through a real ServiceHost and client channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using DataStorage.Locks;
using DataStorage.Permissions;
using DataStorage.Permissions.Service;
using DataStorage.Permissions.ServiceContracts;
using DataStorageDataContract;
using DataStorageUtility;
using Security.Tests.Part004;
using Xunit;
using static Security.Tests.Part004.FileMedium;
using static Security.Tests.TestStorage;

namespace Security.Tests.Part005
{
    /// <summary>
    /// The service's operations through PermissionsCentralService as its host runs it: a new service
    /// object per call (WCF's per-call instances), the implementation resolved from the shipped
    /// Castle configuration, faults typed by the exception interceptor.
    /// </summary>
    public class PermissionsServiceTests
    {
        private static T Call<T>(Func<IPermissionsCentralService, T> call)
        {
            // The using block disposes each instance as soon as the delegate returns, so no state
            // carries over in the object between two Call invocations.
            using (var service = new PermissionsCentralService())
                return call(service);
        }

        /// <summary>
        /// Only valid for element records, whose PermElementId is an InvariantElementId; a workset
        /// record's id would fail this cast.
        /// </summary>
        private static InvariantElementId Id(PermissionRecord record) { return (InvariantElementId)record.PermElementId; }

        /// <summary>
        /// Ordering uses PermissionRecord's own comparison, so equal sets written and read in
        /// different orders still compare equal.
        /// </summary>
        private static List<PermissionRecord> Sorted(IEnumerable<PermissionRecord> records) { return records.OrderBy(r => r).ToList(); }

        private static List<PermissionRecord> Elements(ServiceModelSessionToken token)
        {
            List<PermissionRecord> read = null;
            // The read's result is ignored; the records arrive through the out parameter captured
            // by the lambda.
            Call(s => s.readAllElementCheckoutRecords(token, out read));
            return Sorted(read);
        }

        /// <summary>
        /// Assert.Throws matches the exact exception type, so a fault of another detail type, or an
        /// untyped FaultException, fails the test; the detail is returned for further checks.
        /// </summary>
        private static T Fault<T>(Action call)
        {
            return Assert.Throws<FaultException<T>>(call).Detail;
        }

        /// <summary>
        /// A model whose shared stores hold users alice (0) and bob (1), elements [held by alice,
        /// free], a workset held by alice and no requests, written and committed by alice.
        /// </summary>
        private static ServiceModelSessionToken Seed(string user, out List<PermissionRecord> elements)
        {
            // Seeding always happens as alice on a brand-new model, whichever user the caller asks
            // for.
            var alice = TestStorage.Token(TestStorage.NewModel(), "alice");
            var users = new UserTable();
            users.addName(new UserName("alice"));
            users.addName(new UserName("bob"));
            // Element 1 is held by user 0 (alice) since episode 5, and element 2 is held by no one
            // (-1) since episode 6; later tests rely on these episodes.
            var records = new List<PermissionRecord> { Element(1, 0, 5), Element(2, -1, 6) };
            uint tally = 0;
            Call(s => s.createPermissions(alice));
            // The lock has to be held before any of the writes below.
            Assert.Equal(LockStatus.Locked, Call(s => s.lockPermissions(alice, false, out tally)));
            Call(s => s.writeUserTable(alice, users));
            Call(s => s.writeElementCheckoutRecords(alice, records));
            // The single workset is held by user 0, alice.
            Call(s => s.writeWorksetCheckoutRecords(alice, new[] { new PermissionRecord(new WorksetElementId(new GUIDValue(Guid.NewGuid())), new WorksetPermissionInfo(new UserId(0))) }));
            Call(s => s.writeEditingRequestRecords(alice, new List<ElementPermissionRequest>()));
            // Commit and unlock share one service object; the unlock result is returned only to
            // satisfy Call's type parameter.
            Call(s => { s.CommitPermissions(alice); return s.unlockPermissions(alice); });
            elements = records;
            // The returned token names the same model but carries a new session id from Token.
            return TestStorage.Token(alice.ModelPath, user);
        }

        [Fact]
        public void CreatesLocksAndUnlocksPermissions()
        {
            OnBothMedia(() =>
            {
                string model = TestStorage.NewModel();
                var alice = TestStorage.Token(model, "alice");
                var bob = TestStorage.Token(model, "bob");
                uint tally = 0;
                Assert.True(Call(s => s.createPermissions(alice)));
                // Creating permissions is expected to leave PermissionsLock.lck in the model's
                // Permissions folder under the storage root.
                Assert.True(File.Exists(Path.Combine(TestStorage.Root, model, "Permissions", "PermissionsLock.lck")));

                Assert.Equal(LockStatus.Locked, Call(s => s.lockPermissions(alice, false, out tally)));
                Assert.Equal(0x04040404u, tally); // 4 stores tested, all under a write lock, all empty
                // A second user gets Busy while alice holds the write lock.
                Assert.Equal(LockStatus.Busy, Call(s => s.lockPermissions(bob, false, out tally)));
                // Locking again with the same token reports WasLocked instead of Busy.
                Assert.Equal(LockStatus.WasLocked, Call(s => s.lockPermissions(alice, false, out tally)));

                Assert.Equal(LockStatus.Unlocked, Call(s => s.unlockPermissions(alice)));
                // A second unlock reports WasNotLocked rather than failing.
                Assert.Equal(LockStatus.WasNotLocked, Call(s => s.unlockPermissions(alice)));
                // With the lock released, bob can now take it; passing true asks for the read
                // lock.
                Assert.Equal(LockStatus.Locked, Call(s => s.lockPermissions(bob, true, out tally)));
                Assert.Equal(0x04040004u, tally); // under a read lock
            });
        }

        [Fact]
        public void WritesReachTheSharedStoresOnlyOnCommit()
        {
            OnBothMedia(() =>
            {
                List<PermissionRecord> elements;
                var alice = Seed("alice", out elements);
                // The replacement workset is held by user 2, a user the seed never had.
                var worksets = new List<PermissionRecord> { new PermissionRecord(new WorksetElementId(new GUIDValue(Guid.NewGuid())), new WorksetPermissionInfo(new UserId(2))) };
                var users = new UserTable();
                // The new table lists carol and then alice, replacing the seeded alice and bob.
                new[] { "carol", "alice" }.ToList().ForEach(n => users.addName(new UserName(n)));
                // Bob (user 1) asks at time stamp 100 for the element alice holds.
                var request = new ElementPermissionRequest(new PermissionRequestId(new GUIDValue(Guid.NewGuid())), new UserId(1), new TimeStamp(100UL),
                    new InvariantElementIdSet(new List<PermissionElementId> { elements[0].PermElementId }));
                // The replacement element list is a single element 3 held by user 1 since episode
                // 7.
                var changed = Sorted(new[] { Element(3, 1, 7) });
                uint tally = 0;
                Call(s => s.lockPermissions(alice, false, out tally));
                // The compressed variant replaces the whole element list, just like the plain
                // write.
                Call(s => s.writeElementCheckoutRecords_Data(alice, CompressionUtil.compressElementPermissionRecordCollection(changed)));
                // Returning 0 lets an operation whose result isn't needed go through Call<T>.
                Call(s => { s.writeAllUsernamesAndAllWorksetCheckoutRecords(alice, users, worksets); return 0; });
                // Writing the same request twice in one list is rejected with a PermissionFault;
                // the next line then writes it once, which succeeds.
                Fault<PermissionFault>(() => Call(s => s.writeEditingRequestRecords(alice, new List<ElementPermissionRequest> { request, request })));
                Call(s => s.writeEditingRequestRecords(alice, new List<ElementPermissionRequest> { request }));
                // Before the commit, a read still returns the seeded elements, not the rewritten
                // list.
                Assert.Equal(Sorted(elements), Elements(alice));

                // Only after this commit do the reads below see the new elements, users, worksets
                // and request.
                Call(s => { s.CommitPermissions(alice); return 0; });
                Assert.Equal(changed, Elements(alice));
                UserTable readUsers = null;
                List<PermissionRecord> readWorksets = null;
                Call(s => s.readAllUsernamesAndAllWorksetCheckoutRecords(alice, out readUsers, out readWorksets));
                Assert.Equal(users.getAllNames(), readUsers.getAllNames());
                Assert.Equal(worksets, readWorksets);
                byte[] data = null;
                Call(s => s.readAllEditingRequestRecords_Data(alice, out data));
                var requests = new List<ElementPermissionRequest>();
                CompressionUtil.decompressElementPermissionRequestList(data, requests);
                Assert.Equal(new[] { request }, requests);
            });
        }

        [Fact]
        public void CheckoutTakesFreeElementsAndRequestsHeldOnes()
        {
            OnBothMedia(() =>
            {
                List<PermissionRecord> elements;
                var bob = Seed("bob", out elements);
                var alice = TestStorage.Token(bob.ModelPath, "alice");
                // One snapshot for each seeded element: element 0 is held by alice, element 1 is
                // free.
                var snapshots = elements.Select(r => new KingElementSnapshot(Id(r))).ToList();
                PermissionsUpdates updates = null;
                ElementPermissionRequest request = null;
                // Bob's checkout takes the free element 1, which now shows user 1, and produces a
                // request for element 0, which alice holds.
                Assert.True(Call(s => s.checkoutElements(bob, snapshots, false, out updates, true, out request)));
                Assert.Equal(new UserId(1), updates.UpdatedElementPermissionRecords.Single(r => r.PermElementId.Equals(elements[1].PermElementId)).PermInfo.UserId);
                Assert.Equal(new[] { Id(elements[0]) }, request.ElementIdSet);
                List<ElementPermissionRequest> requests = null;
                Call(s => s.readAllEditingRequestRecords(alice, out requests));
                // The request returned from the checkout is also stored and visible to another
                // user's read.
                Assert.Equal(new[] { request }, requests);

                CompressedPermissionsUpdates compressed = null;
                byte[] requestData = null;
                // Alice's compressed checkout reports records held by users 0 and 1 and, with the
                // last flag false here, returns no request data.
                Assert.True(Call(s => s.checkoutElements_Data(alice, CompressionUtil.compressKingElementSnapshotCollection(snapshots), false, out compressed, false, out requestData)));
                Assert.Equal(new short[] { 0, 1 }, CompressionUtil.decompressPermissionsUpdates(compressed).UpdatedElementPermissionRecords.Select(r => r.PermInfo.UserId.asShort()).OrderBy(u => u));
                Assert.Null(CompressionUtil.decompressElementPermissionRequest(requestData));

                uint tally = 0;
                Call(s => s.lockPermissions(alice, false, out tally));
                // While alice holds the permissions lock, bob's checkout faults with
                // PermissionLockBusyFault instead of returning false.
                Fault<PermissionLockBusyFault>(() => Call(s => s.checkoutElements(bob, snapshots, false, out updates, false, out request)));
            });
        }

        [Fact]
        public void ReadsRecordsAndTheUpdatesSinceAnEpisode()
        {
            OnBothMedia(() =>
            {
                List<PermissionRecord> elements;
                var alice = Seed("alice", out elements);
                // A fresh id that was never written to the store.
                var unknown = Id(Element(9, 0, 0));
                List<PermissionRecord> read = null;
                List<InvariantElementId> unread = null;
                // The return value counts the ids found: of the two asked for, only element 0
                // exists, and the unknown id comes back in unread.
                Assert.Equal(1, Call(s => s.readElementPermissionRecords(alice, new List<InvariantElementId> { Id(elements[0]), unknown }, out read, out unread)));
                Assert.Equal(new[] { elements[0] }, read);
                Assert.Equal(new[] { unknown }, unread);
                byte[] data = null;
                Call(s => s.readAllElementCheckoutRecords_Data(alice, out data));
                var all = new List<PermissionRecord>();
                CompressionUtil.decompressElementPermissionRecordCollection(data, all);
                Assert.Equal(Sorted(elements), Sorted(all));

                List<PermissionRecord> borrowed = null, updated = null;
                List<InvariantElementId> deleted = null;
                // Asked for changes since episode 5, element 0 (held since 5) comes back as
                // borrowed, element 1 (free since 6) as updated, and nothing as deleted.
                Assert.True(Call(s => s.readLatestElementPermissionsUpdates(alice, new EpisodeId(5), out borrowed, out updated, out deleted)));
                Assert.Equal(new[] { elements[0] }, borrowed);
                Assert.Equal(new[] { elements[1] }, updated);
                Assert.Empty(deleted);
            });
        }

        [Fact]
        public void UpdatedRecordsMergeIntoTheElementStore()
        {
            List<PermissionRecord> elements;
            var alice = Seed("alice", out elements);
            var updated = Element(2, 1, 9);
            // Reusing element 1's id makes the new record replace that entry; user 1 now holds it
            // since episode 9.
            updated.PermElementId = elements[1].PermElementId;
            uint tally = 0;
            Call(s => s.lockPermissions(alice, false, out tally));
            // The second list is empty, so only the one updated record is written.
            Assert.True(Call(s => s.writeUpdatedElementPermissionsRecords(alice, new List<PermissionRecord> { updated }, new List<PermissionRecord>())));
            Call(s => { s.CommitPermissions(alice); return 0; });
            // Element 0 stays as seeded, and element 1 becomes the merged record.
            Assert.Equal(Sorted(new[] { elements[0], updated }), Elements(alice));
        }

        [Fact]
        public void BulkTransferRoundTripsGzipAndPlain()
        {
            OnBothMedia(() =>
            {
                List<PermissionRecord> elements;
                var alice = Seed("alice", out elements);
                uint tally = 0;
                // The lock is taken once; both passes of the loop write and commit under it.
                Call(s => s.lockPermissions(alice, false, out tally));
                foreach (bool gzip in new[] { true, false })
                {
                    var plain = new MemoryStream();
                    // Encoding.Unicode matches the BinaryReader below, so any strings written here
                    // read back the same way.
                    var writer = new BinaryWriter(plain, Encoding.Unicode);
                    elements.ForEach(r => r.serialize(writer));
                    var upload = new MemoryStream();
                    if (gzip)
                        using (var zip = new GZipStream(upload, CompressionMode.Compress, true))
                            plain.WriteTo(zip);
                    else
                        plain.WriteTo(upload);
                    // Rewound so the service reads the upload from its first byte.
                    upload.Position = 0;
                    // isCompressedStream tells the service whether to ungzip the upload.
                    Call(s => { s.writeAllElementCheckoutRecordsToStream(new PermissionsStreamMessageContract { sessionToken = alice, isCompressedStream = gzip, stream = upload }); return 0; });
                    Call(s => { s.CommitPermissions(alice); return 0; });

                    var download = new MemoryStream();
                    using (Stream stream = Call(s => s.readAllElementCheckoutRecordsFromStream(alice, gzip)))
                        (gzip ? new GZipStream(stream, CompressionMode.Decompress) : stream).CopyTo(download);
                    download.Position = 0;
                    var reader = new BinaryReader(download, Encoding.Unicode);
                    var back = new List<PermissionRecord>();
                    // Records are read one after another into blank records until the downloaded
                    // bytes run out; the stream holds no count.
                    while (download.Position < download.Length)
                    {
                        back.Add(new PermissionRecord(new InvariantElementId(), new ElementPermissionInfo()));
                        back.Last().deserialize(reader);
                    }
                    Assert.Equal(Sorted(elements), Sorted(back));

                    // Each pass uses its own file name, so File.Copy, which doesn't overwrite,
                    // never finds an earlier copy at its destination.
                    string name = gzip ? "export.dat.gz" : "export.dat";
                    // The export is written to the model's permissions folder, then copied to the
                    // user's model data path before it is loaded by name.
                    Assert.True(Call(s => s.readAllElementCheckoutRecordsIntoTempFile(alice, name, gzip)));
                    File.Copy(Path.Combine(DataStorageUtils.getModelPermissionsPathUsingModelPath(alice.ModelPath), name),
                        Path.Combine(TransactionalSafety.UserModelDataPath(alice), name));
                    // Emptying the store first means the final check can only pass if the file
                    // load restores the records.
                    Call(s => s.writeElementCheckoutRecords(alice, new List<PermissionRecord>()));
                    Assert.True(Call(s => s.writeElementCheckoutRecordsFromTempFile(alice, name, gzip)));
                    Call(s => { s.CommitPermissions(alice); return 0; });
                    Assert.Equal(Sorted(elements), Elements(alice));
                }
            });
        }

        [Fact]
        public void RawBytesCopyAStoreAndAMissingStoreFaults()
        {
            OnBothMedia(() =>
            {
                List<PermissionRecord> elements;
                var alice = Seed("alice", out elements);
                // A second new model, which receives a raw copy of alice's element store.
                var copy = TestStorage.Token(TestStorage.NewModel(), "alice");
                byte[] raw;
                uint tally = 0;
                Call(s => s.readAllBytes(alice, PermissionType.Element, out raw));
                Call(s => s.createPermissions(copy));
                Call(s => s.lockPermissions(copy, false, out tally));
                // The copy's permissions exist and are locked, but its element store was never
                // written, so a raw read faults with PermissionSourceNotFoundFault.
                Fault<PermissionSourceNotFoundFault>(() => Call(s => s.readAllBytes(copy, PermissionType.Element, out raw)));
                // The && skips the write when the read returns false; both steps run on one
                // service object.
                Call(s => s.readAllBytes(alice, PermissionType.Element, out raw) && s.writeAllBytes(copy, PermissionType.Element, raw));
                Call(s => { s.CommitPermissions(copy); return 0; });
                // After commit, the copied bytes read back as the seeded elements.
                Assert.Equal(Sorted(elements), Elements(copy));
            });
        }

        [Fact]
        public void AnswersAliveAndTypedFaultsForAMissingModel()
        {
            // A model name whose folder was never created.
            var missing = TestStorage.Token(Guid.NewGuid().ToString("N") + DataStorageUtils.ModelFolderExtension, "alice");
            uint tally = 0;
            UserTable users;
            // The liveness check answers true even for a model that doesn't exist.
            Assert.True(Call(s => s.IsServiceAlive(missing)));
            Fault<DataStorageModelMissingFault>(() => Call(s => s.lockPermissions(missing, false, out tally)));
            Fault<DataStorageModelMissingFault>(() => Call(s => s.readAllUsernames(missing, out users)));
        }

        /// <summary>
        /// The service in Mono's WCF ServiceHost on 127.0.0.1, called by a client channel.
        /// </summary>
        [Fact]
        public void AClientCallsTheServiceOverTheWire()
        {
            // Port 0 asks the operating system for a free port, which is read back and released so
            // the service host can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Streamed transfer and the largest message size fit a contract that carries Stream
            // bodies.
            var binding = new BasicHttpBinding { TransferMode = TransferMode.Streamed, MaxReceivedMessageSize = int.MaxValue };
            var address = "http://127.0.0.1:" + port + "/PermissionsCentralService";
            // The host constructs PermissionsCentralService itself; the client below uses the same
            // binding and address.
            var host = new ServiceHost(typeof(PermissionsCentralService));
            host.AddServiceEndpoint(typeof(IPermissionsCentralService), binding, address);
            host.Open();
            var factory = new ChannelFactory<IPermissionsCentralService>(binding, address);
            try
            {
                var client = factory.CreateChannel();
                string model = TestStorage.NewModel();
                var alice = TestStorage.Token(model, "alice");
                var users = new UserTable();
                users.addName(new UserName("alice"));
                uint tally = 0;
                client.createPermissions(alice);
                Assert.Equal(LockStatus.Locked, client.lockPermissions(alice, false, out tally));
                // The lock check holds across the wire: bob gets Busy while alice holds the lock.
                Assert.Equal(LockStatus.Busy, client.lockPermissions(TestStorage.Token(model, "bob"), false, out tally));
                Assert.True(client.writeUserTable(alice, users));
                client.CommitPermissions(alice);
                UserTable read = null;
                Assert.True(client.readAllUsernames(alice, out read));
                Assert.Equal(users.getAllNames(), read.getAllNames());
                // The typed fault and its detail reach the client intact through the channel.
                Assert.NotNull(Assert.Throws<FaultException<DataStorageModelMissingFault>>(() =>
                    client.lockPermissions(TestStorage.Token("none" + DataStorageUtils.ModelFolderExtension, "alice"), false, out tally)).Detail);
                ((IClientChannel)client).Close();
            }
            finally
            {
                // Aborting in finally tears down the factory and host even when an assertion
                // fails; on success the channel has already been closed normally.
                factory.Abort();
                host.Abort();
            }
        }
    }
}
