// Replacement for the outside library's IoC class factory: a small working version written from
// its callers, handing on to Castle Windsor's XML configuration.
using System;
using System.Collections.Generic;
using System.IO;
using Castle.Windsor;
using Castle.Windsor.Installer;

namespace Autodesk.Social.Core.InversionOfControl
{
    /// <summary>
    /// One Windsor container for the process. Configuration files are named relative to the
    /// program's folder and installed once each, however often they are added.
    /// </summary>
    public sealed class CastleClassFactory
    {
        private static readonly CastleClassFactory sInstance = new CastleClassFactory();

        private readonly WindsorContainer mContainer = new WindsorContainer();
        private readonly HashSet<string> mConfigFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static CastleClassFactory Instance { get { return sInstance; } }

        public void AddConfigFile(string fileName)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            lock (mConfigFiles)
            {
                if (mConfigFiles.Contains(path))
                    return;
                mContainer.Install(Configuration.FromXmlFile(path));
                mConfigFiles.Add(path);
            }
        }

        public T Resolve<T>()
        {
            return mContainer.Resolve<T>();
        }

        public void Release(object instance)
        {
            mContainer.Release(instance);
        }
    }
}
