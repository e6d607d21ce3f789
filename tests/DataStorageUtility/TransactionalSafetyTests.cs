/*
 * Tests TransactionalSafety with the switch on and off. The first test needs the configuration to
 * turn TransactionalSafety on, because otherwise the path of the user's copy would be the shared
 * path, which does not start with the user's data folder. The second test turns the switch off
 * through TestStorage.Setting, and the change takes effect at once because settings are read anew
 * on each call.
 */
using System.IO;
using DataStorage.Permissions;
using DataStorageUtility;
using Xunit;

namespace Security.Tests.DataStorageUtilityTests
{
    public class TransactionalSafetyTests
    {
        [Fact]
        public void WritesInTheUsersCopyReachTheSharedStoreOnlyOnCommit()
        {
            string model = TestStorage.NewModel();
            var token = TestStorage.Token(model, "alice");
            var paths = new DataStoragePermissionsUtils(model, PermissionSourceMedia.File);
            Directory.CreateDirectory(DataStorageUtils.getModelPermissionsPathUsingModelPath(model));
            // Only the element store gets a shared file here, so it is the only one that should
            // get a user copy.
            File.WriteAllText(paths.ElementPermissionPath, "shared");

            // The folder has to exist before the copy, since File.Copy into a missing folder
            // throws DirectoryNotFoundException.
            TransactionalSafety.CreatePermissionsFolder(token);
            TransactionalSafety.CopyPermissionFilesToUserPermissionFolder(token, paths);
            string userCopy = TransactionalSafety.PermissionFilePathInUsersTransactionalStore(token, paths.ElementPermissionPath);
            Assert.StartsWith(TransactionalSafety.UserModelDataPath(token), userCopy);
            Assert.Equal("shared", File.ReadAllText(userCopy));
            // The user store has no shared file, so the copy step leaves no file for it in the
            // user's folder.
            Assert.False(File.Exists(TransactionalSafety.PermissionFilePathInUsersTransactionalStore(token, paths.UserPermissionPath)));

            File.WriteAllText(userCopy, "changed");
            // A write to the user's copy leaves the shared store unchanged until commit.
            Assert.Equal("shared", File.ReadAllText(paths.ElementPermissionPath));
            // Commit copies every file in the user's permissions folder over the shared store of
            // the same name.
            TransactionalSafety.CommitPermissions(token);
            Assert.Equal("changed", File.ReadAllText(paths.ElementPermissionPath));
        }

        [Fact]
        public void WithoutTransactionalSafetyWritesGoToTheSharedStore()
        {
            using (TestStorage.Setting("TransactionalSafety", "false"))
            {
                string model = TestStorage.NewModel();
                var token = TestStorage.Token(model, "bob");
                var paths = new DataStoragePermissionsUtils(model, PermissionSourceMedia.SQLite);
                // With the switch off, writes are directed to the shared path unchanged.
                Assert.Equal(paths.RequestPermissionPath,
                    TransactionalSafety.PermissionFilePathInUsersTransactionalStore(token, paths.getPermissionPath(PermissionType.Request)));
                TransactionalSafety.CreatePermissionsFolder(token);
                // With the switch off, CreatePermissionsFolder does nothing, so not even the
                // user's data folder is created.
                Assert.False(Directory.Exists(TransactionalSafety.UserModelDataPath(token)));
            }
        }
    }
}
