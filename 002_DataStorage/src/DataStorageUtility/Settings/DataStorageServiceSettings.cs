using System;
using System.Configuration;
using System.IO;

namespace DataStorageUtility.Settings
{
    /// <summary>
    /// The storage service's settings: the appSettings of the running program's configuration
    /// file, read anew from the file each time, so a changed setting counts from the next call.
    /// DefaultStoragePath is the storage root, which model paths are relative to; a relative
    /// root is taken from the program's folder, and without a setting it is the folder
    /// "Storage" there.
    /// </summary>
    public class DataStorageServiceSettings
    {
        public DataStorageServiceSettings()
        {
            string root = Read("DefaultStoragePath");
            DefaultStoragePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                String.IsNullOrEmpty(root) ? "Storage" : root);
        }

        public string DefaultStoragePath { get; private set; }

        internal static string Read(string name)
        {
            var map = new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
            KeyValueConfigurationElement setting = ConfigurationManager
                .OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).AppSettings.Settings[name];
            return setting == null ? null : setting.Value;
        }
    }
}
