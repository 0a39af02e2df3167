/*
 * Lets a file path act as replication target and source by delegating to CUBE4711BackupFile at the
 * URI's local path. Write hands the backup file ContentSource and writes a read result; Read hands
 * it a sink built on ContentDestination and returns its records. Each call creates and disposes
 * its own backup file object.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DRATAVEL.Replication.Data;

namespace DRATAVEL.Replication.Targets
{
    public class FileReplicationContainer : IReplicationTarget, IReplicationSource
    {
        public Func<byte[], Task<Stream>> ContentSource { get; }

        public Func<Stream, Task<byte[]>> ContentDestination { get; }

        public string LocalPath { get; }

        /// <summary>
        /// Fixed at true, so Write always asks the backup file to include content.
        /// </summary>
        public bool IncludeContent { get { return true; } }

        public FileReplicationContainer(Uri uri, Func<byte[], Task<Stream>> contentsource)
        {
            // Only ContentSource is set here; ContentDestination stays null.
            LocalPath = uri.LocalPath;
            ContentSource = contentsource;
        }

        public FileReplicationContainer(Uri uri, Func<Stream, Task<byte[]>> contentdestination)
        {
            // Only ContentDestination is set here; ContentSource stays null.
            LocalPath = uri.LocalPath;
            ContentDestination = contentdestination;
        }

        public async Task Write(DRATAVEL.Replication.ReplicationReadResult repldata)
        {
            using (CUBE4711BackupFile bup = new CUBE4711BackupFile())
            {
                bup.ContentSource = ContentSource;
                bup.IncludeContent = IncludeContent;

                await bup.Open(this.LocalPath);

                await bup.Write(repldata);
            }
        }

        public async Task<ReplicationWriteParameters> Read()
        {
            using (CUBE4711BackupFile bup = new CUBE4711BackupFile())
            {
                // The sink drops the key the backup file passes and forwards only the stream to
                // ContentDestination.
                bup.ContentSink = (key, stream) => ContentDestination(stream);

                await bup.Open(this.LocalPath);

                // Awaiting inside the using block keeps the backup file undisposed until
                // GetRecords has finished.
                return (await bup.GetRecords(null));
            }
        }
    }
}
