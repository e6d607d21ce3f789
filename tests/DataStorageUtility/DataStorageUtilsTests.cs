/*
 * Tests DataStorageUtils on four points: model and folder paths map below the storage root, model
 * folders are told apart from plain folders and from folders inside models, descendant models are
 * listed, and files opened for writing are not shared while files opened for reading are. Each
 * test that creates storage uses a new GUID-named folder or file under TestStorage.Root, so that
 * tests sharing the root do not see each other's items.
 */
using System.Collections.Generic;
using System.IO;
using DataStorageUtility;
using Xunit;

namespace Security.Tests.DataStorageUtilityTests
{
    public class DataStorageUtilsTests
    {
        [Fact]
        public void ModelPathsMapBelowTheStorageRootWhateverTheSeparator()
        {
            // The expected value shows the leading separator dropped and backslashes given as '/':
            // "\a\b.model" becomes Root combined with "a/b.model".
            Assert.Equal(Path.Combine(TestStorage.Root, "a/b.model"), DataStorageUtils.getModelStoragePathUsingModelPath("\\a\\b.model"));
            // A trailing '/' is dropped as well, and the permissions path is the model path plus
            // "Permissions".
            Assert.Equal(Path.Combine(TestStorage.Root, "a/b.model", "Permissions"), DataStorageUtils.getModelPermissionsPathUsingModelPath("/a/b.model/"));
            // An empty folder path is the storage root itself.
            Assert.Equal(TestStorage.Root, DataStorageUtils.getFolderStoragePathUsingFolderPath(""));
        }

        [Fact]
        public void ModelsFoldersAndModelSubFoldersAreToldApart()
        {
            string folder = "F" + System.Guid.NewGuid().ToString("N");
            string model = TestStorage.NewModel(folder);
            string sub = Path.Combine(DataStorageUtils.getModelStoragePathUsingModelPath(model), "Inner");
            Directory.CreateDirectory(sub);
            string owner;

            Assert.True(DataStorageUtils.isModelFolder(DataStorageUtils.getModelStoragePathUsingModelPath(model)));
            Assert.False(DataStorageUtils.isModelFolder(DataStorageUtils.getFolderStoragePathUsingFolderPath(folder)));
            // The path is named like a model but was never created, and it must still count as no
            // model folder.
            Assert.False(DataStorageUtils.isModelFolder(DataStorageUtils.getModelStoragePathUsingModelPath(folder + "/missing.model")));
            Assert.True(DataStorageUtils.isModelSubFolder(sub, out owner));
            // The owner comes back in the same form as the model path that NewModel returned.
            Assert.Equal(model, owner);
            Assert.False(DataStorageUtils.isModelSubFolder(DataStorageUtils.getFolderStoragePathUsingFolderPath(folder), out owner));
        }

        [Fact]
        public void DescendantModelsAreFoundInFoldersButNotInsideModels()
        {
            string folder = "F" + System.Guid.NewGuid().ToString("N");
            string top = TestStorage.NewModel(folder);
            string deep = TestStorage.NewModel(folder + "/x/y");
            // This "inner.model" lies inside the top model, so the expected list below leaves it
            // out: the search goes down through plain folders such as x/y but not into models.
            Directory.CreateDirectory(Path.Combine(DataStorageUtils.getModelStoragePathUsingModelPath(top), "inner.model"));

            List<string> inFolder = new List<string>();
            DataStorageUtils.getListOfDescendantModels(folder, inFolder);
            // Both lists are sorted because the test does not fix the order in which models are
            // listed.
            inFolder.Sort();
            List<string> expected = new List<string> { top, deep };
            expected.Sort();
            Assert.Equal(expected, inFolder);

            List<string> onServer = new List<string>();
            // An empty path searches the whole root, which other tests fill too, so only
            // membership is checked.
            DataStorageUtils.getListOfDescendantModels("", onServer);
            Assert.Contains(deep, onServer);
        }

        [Fact]
        public void AWriterHasTheFileAloneAndReadersShareIt()
        {
            string path = Path.Combine(TestStorage.Root, System.Guid.NewGuid().ToString("N") + ".lck");
            // The root may not exist yet when this test runs first.
            Directory.CreateDirectory(TestStorage.Root);
            File.WriteAllText(path, "x");
            // Two read opens of the same file at once both succeed, so readers share the file.
            using (FileStream reader = DataStorageUtils.openFileWithRetry(path, true))
            using (FileStream other = DataStorageUtils.openFileWithRetry(path, true))
                Assert.True(other.CanRead);
            // While the file is open for writing, even an open that allows ReadWrite sharing
            // fails, so the writer has the file alone.
            using (DataStorageUtils.openFileWithRetry(path, false))
                Assert.Throws<IOException>(() => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        }
    }
}
