using System;
using System.IO;

namespace Security.Tests.Part004
{
    /// <summary>
    /// Runs code as a program whose PermissionsCastle.config defines the file medium: a second
    /// application domain on a copy of the test program's folder, where the shipped config has its
    /// define uncommented. PermissionSourceUtility and the container there read that copy.
    /// </summary>
    public static class FileMedium
    {
        private static readonly Lazy<AppDomain> sDomain = new Lazy<AppDomain>(() =>
        {
            string from = AppDomain.CurrentDomain.BaseDirectory, dir = Path.Combine(from, "FileMedium");
            Directory.CreateDirectory(dir);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true);
            string config = Path.Combine(dir, "PermissionsCastle.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("<!-- <?define File?> -->", "<?define File?>"));
            string appConfig = Path.GetFileName(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            return AppDomain.CreateDomain("FileMedium", null,
                new AppDomainSetup { ApplicationBase = dir, ConfigurationFile = Path.Combine(dir, appConfig) });
        });

        /// <summary>
        /// Runs the test here, on the SQLite medium, and again on the file medium.
        /// </summary>
        public static void OnBothMedia(CrossAppDomainDelegate test)
        {
            test();
            sDomain.Value.DoCallBack(test);
        }
    }
}
