using System;
using System.Diagnostics;
using System.Reflection;

namespace DataStorageUtility.Logging
{
    /// <summary>
    /// Times a using block and logs the name and the elapsed milliseconds when it is disposed.
    /// </summary>
    public sealed class BlockTimer : IDisposable
    {
        private readonly string mName;
        private readonly Stopwatch mWatch = Stopwatch.StartNew();

        public BlockTimer(MethodBase method)
            : this(method.DeclaringType.Name + "." + method.Name)
        {
        }

        public BlockTimer(string name)
        {
            mName = name;
        }

        public void Dispose()
        {
            mWatch.Stop();
            LogUtility.logComment(mName + " took " + mWatch.ElapsedMilliseconds + " ms");
        }
    }
}
