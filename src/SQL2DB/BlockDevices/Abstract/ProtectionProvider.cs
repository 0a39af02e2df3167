/*
 * Base for block encryption providers. Subclasses supply a block size and build encrypt and
 * decrypt transforms for a given file offset. The base adds conditional debug logging, runtime
 * checks and the dispose pattern, and leaves Dispose(bool) for subclasses to override.
 */
using System;
using System.Security.Cryptography;
using Common;
using SQL2DB.Diagnostics;

namespace SQL2DB.BlockDevices.Abstract
{
    public abstract class ProtectionProvider : IDisposable
    {
        public abstract int BlockSize { get; }
        public long SeedingOffset { get; set; }

        public abstract ICryptoTransform CreateDecryptor(
            long fileoffset);

        public abstract ICryptoTransform CreateEncryptor(
            long fileoffset);

        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }
        protected void Check(bool condition, string message)
        {
            RuntimeChecking.Check(condition, message);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
