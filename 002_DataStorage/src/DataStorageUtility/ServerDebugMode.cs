using System;
using DataStorageUtility.Settings;

namespace DataStorageUtility
{
    /// <summary>
    /// The server's mode switches, read from the settings on each call; a switch that is not
    /// set is off.
    /// </summary>
    public static class ServerDebugMode
    {
        /// <summary>
        /// Readers may lock permissions while one writer holds them.
        /// </summary>
        public static bool IsAllowReadWhileWrite()
        {
            return readFlag("AllowReadWhileWrite");
        }

        /// <summary>
        /// Writes go to a per-user copy of the permission stores and reach the shared stores only
        /// on commit.
        /// </summary>
        public static bool IsTransactionalSafetyEnabled()
        {
            return readFlag("TransactionalSafety");
        }

        private static bool readFlag(string name)
        {
            bool value;
            return Boolean.TryParse(DataStorageServiceSettings.Read(name), out value) && value;
        }
    }
}
