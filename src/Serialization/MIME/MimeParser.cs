/*
 * Turns a stream into a MimeCollection. Digest requests are collected first through the chainable
 * WithPrepareDigest and are applied only when ParseData wraps a raw stream in a new
 * MimeReadStream. That new reader is advanced to its first item before it is returned, and missing
 * headers throw.
 */
using Common;

using Serialization.MIME.Exceptions;

using System.Collections.Generic;
using System.IO;

namespace Serialization.MIME
{
    public class MimeParser
    {
        private List<DigestToPrepare> _toprepare;

        public MimeParser()
        {
            _toprepare = new List<DigestToPrepare>();
        }

        /// <summary>
        /// Returns this, so several digests can be requested in one chain before ParseData.
        /// </summary>
        public MimeParser WithPrepareDigest(string algorithm, string method)
        {
            _toprepare.Add(new DigestToPrepare(algorithm, method));
            return this;
        }

        private class DigestToPrepare
        {
            public DigestToPrepare(string algorithm, string method)
            {
                Algorithm = algorithm;
                Method = method;
            }

            public string Algorithm { get; }
            public string Method { get; }
        }

        public MimeCollection ParseData(Stream data)
        {
            MimeReadStream reader;
            // An existing MimeReadStream is used as is: no digests are prepared and MoveNext is
            // not called, so the caller must already have positioned it.
            if (data is MimeReadStream rr)
            {
                reader = rr;
            }
            else
            {
                reader = new MimeReadStream(data);
                foreach (DigestToPrepare dp in _toprepare)
                {
                    // Digests are registered before the first MoveNext call.
                    reader.PrepareDigest(dp.Algorithm, dp.Method);
                }

                // A false result from the first MoveNext means no header could be read, and this
                // is reported as a MimeFormatException.
                if (!reader.MoveNext())
                {
                    throw new MimeFormatException("E2204-32: MIME input data missed a header.", null);
                }
            }

            return new MimeCollection(reader);
        }
    }
}
