/*
 * Presents a MimeReadStream as an IMimeContext, adding a per-item list of extra headers. Headers
 * and NestingLevel come from the stream, and Content is the stream itself. MoveNext drops the
 * extra headers before advancing, so headers added with AddHeader apply only to the current item.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Serialization.MIME
{
    public class MimeCollection : IMimeContext
    {
        private readonly MimeReadStream _mime;
        private readonly List<IMimeHeader> _additionalheaders;

        #region IMimeContext

        public IEnumerable<IMimeHeader> Headers
        {
            get
            {
                // Builds a new list each time: the stream's headers first, then the added ones, so
                // callers cannot change the internal list.
                return _mime.Headers.Concat(_additionalheaders).ToList();
            }
        }

        public Stream Content
        {
            get
            {
                return _mime;
            }
        }

        public int NestingLevel
        {
            get { return _mime.NestingLevel; }
        }

        #endregion

        #region Infrastructure

        public MimeCollection(MimeReadStream mime)
        {
            _mime = mime;
            _additionalheaders = new List<IMimeHeader>();
        }

        public override string ToString()
        {
            return this.GetType().Name + "(" + Content?.ToString() + ")";
        }

        #endregion

        #region API

        public bool MoveNext()
        {
            // Cleared before advancing, so headers added to one item never carry over to the next.
            _additionalheaders.Clear();
            return _mime.MoveNext();
        }

        public void AddHeader(IMimeHeader header)
        {
            _additionalheaders.Add(header);
        }

        public void PrepareDigest(string algorithm, string method)
        {
            _mime.PrepareDigest(algorithm, method);
        }

        public byte[] GetDigest(string algorithm, string method)
        {
            return _mime.GetDigest(algorithm, method);
        }

        #endregion
    }
}
