using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using DataStorage.Permissions;
using DataStorageDataContract;
using DataStorageUtility;
using DataStorageUtility.Settings;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Test helpers: the storage root the tests' App.config names, a fresh model in it, an element
    /// record, and the server's mode switches or the regional settings set for one test.
    /// </summary>
    public static class TestStorage
    {
        public static string Root { get { return new DataStorageServiceSettings().DefaultStoragePath; } }

        /// <summary>
        /// Makes an empty model folder with a unique name below the given folder, and returns
        /// its model path.
        /// </summary>
        public static string NewModel(string folder = "")
        {
            string modelPath = Path.Combine(folder, Guid.NewGuid().ToString("N") + DataStorageUtils.ModelFolderExtension);
            Directory.CreateDirectory(DataStorageUtils.getModelStoragePathUsingModelPath(modelPath));
            return modelPath;
        }

        public static ServiceModelSessionToken Token(string modelPath, string user)
        {
            return new ServiceModelSessionToken(modelPath, user, "machine", Guid.NewGuid().ToString());
        }

        /// <summary>
        /// An element record with a new id: held by user (-1 for no one) since episode.
        /// </summary>
        public static PermissionRecord Element(int id, short user, int episode)
        {
            return new PermissionRecord(new InvariantElementId(new GUIDValue(Guid.NewGuid()), new OriginalElementId(id)),
                new ElementPermissionInfo(new UserId(user), new EpisodeId(episode)));
        }

        /// <summary>
        /// Sets a switch in the running program's configuration file; Dispose puts the old value
        /// back.
        /// </summary>
        public static IDisposable Setting(string name, string value)
        {
            string old = save(name, value);
            return new Restore(() => save(name, old));
        }

        /// <summary>
        /// Sets the current regional settings; Dispose puts the old ones back.
        /// </summary>
        public static IDisposable Culture(string name)
        {
            CultureInfo old = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo(name);
            return new Restore(() => CultureInfo.CurrentCulture = old);
        }

        private static string save(string name, string value)
        {
            var map = new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            string old = config.AppSettings.Settings[name].Value;
            config.AppSettings.Settings[name].Value = value;
            config.Save();
            return old;
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action mUndo;
            public Restore(Action undo) { mUndo = undo; }
            public void Dispose() { mUndo(); }
        }
    }
}
