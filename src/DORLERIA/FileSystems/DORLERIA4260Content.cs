using System;
using System.IO;
using Common;

namespace DORLERIA.FileSystems
{
    /// <summary>
    /// Content described entirely by a stream locator. The digest and size come from the locator,
    /// and CalculateDigest returns the stored key without reading any data.
    /// </summary>
    public class DORLERIA4260Content : DORLERIA.IStreamContent, DORLERIA.Streams.IDynamicStreamContent, IDisposable
    {
        public byte[] OriginalDigest => Locator.ContentKey;
        public long? FileSize => Locator.ContentLength;
        public string Source => Streams.LocatorFormatter.ToSourceString(Locator);

        public IStreamLocator Locator { get; }
        protected DORLERIA.Content.IDynamicContentSource FS { get; }

        public DORLERIA.Content.IDynamicContentSource ContentSource => FS;

        /// <summary>
        /// Can this object be aggregated in a larger object.  This means that it has been divided
        /// into segments that are represented by different objects, and those objects could be stored by
        /// different underlying repositories.
        /// </summary>
        public bool IsAggregated => false;

        /// <summary>
        /// Can this object be modified or resolved in a dynamic way.
        /// This could mean that this object should be included in the index by default because
        /// it has implicit data, or calculated data that can be generated outside of the repository.
        /// </summary>
        public bool IsDynamic => false;

        public DORLERIA4260Content(DORLERIA.Content.IDynamicContentSource fs, IStreamLocator locator)
        {
            FS = fs;
            Locator = locator ?? throw new ArgumentNullException("locator");
        }
        public override string ToString()
        {
            return GetType().Name;
        }

        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Common.Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }
        public byte[] CalculateDigest()
        {
            return OriginalDigest;
        }

        /// <summary>
        /// Pinning and unpinning always succeed. The trace condition is false, so nothing is
        /// logged.
        /// </summary>
        public bool Pin(object requestor)
        {
            Trace(false, "M4260-24: PIN");
            return true;
        }

        public object SelectedRepository => Locator.Repository;

        /// <summary>
        /// Has no effect; SelectedRepository always comes from the locator.
        /// </summary>
        public void SetSelectedRepository(object argument)
        {
            return;
        }

        public bool UnPin(object requestor)
        {
            Trace(false, "M4260-24: UNPIN");
            return true;
        }

        public Stream GetContent()
        {
            Stream stream;
            // A content source, when present, opens the stream. Otherwise the stream is built
            // straight from the locator.
            if (FS != null)
            {
                stream = FS.OpenContent(this);
            }
            else
            {
                stream = new DORLERIA.Streams.DORLERIAStream(Locator, true);
            }

            return stream;
        }

        public void Close()
        { }

        public void Dispose()
        { }
    }
}
