/*
 * Keeps body digestors keyed by algorithm and method and feeds body bytes to all of them. A
 * digestor is created either on request or from DKIM-Signature headers in the top-level header
 * block. GetDigest only looks up digestors that already exist. So PrepareDigest must be called, or
 * the matching signature seen, before body content flows, or no digest is available afterwards.
 */
using Common;
using Serialization.MIME.Abstract;
using Serialization.MIME.Headers;
using Serialization.MIME.Parsers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Serialization.MIME.Implementation.ReadStream
{
    public abstract class MimeReadStream03Digesting : MimeReadStream00
    {
        /// <summary>
        /// One digestor per algorithm:method key, for example sha256:relaxed, so signatures that
        /// share a pair share one digestor.
        /// </summary>
        private readonly Dictionary<string, Digestor> _digesting;

        public MimeReadStream03Digesting()
        {
            _digesting = new Dictionary<string, Digestor>();
        }

        public override void PrepareDigest(string algorithm, string method)
        {
            GetDigestor(algorithm, method, true);
        }

        public override byte[] GetDigest(string algorithm, string method)
        {
            byte[] result;
            var digestor = GetDigestor(algorithm, method);
            if (digestor != null)
            {
                result = digestor.Value;
            }
            else
            {
                // A missing digestor gives null plus a warning instead of an exception.
                this.Warning("W3101-11: MIME stream [" + this + "] digest " + algorithm + ":" + method + " unavailable.");
                result = null;
            }

            return result;
        }

        private Digestor? GetDigestor(string algorithm, string method, bool create = false)
        {
            var key = new string[2] { algorithm, method }.ToSeparatorList(":");
            // The non-short-circuit & runs TryGetValue on every call. A digestor is created only
            // when the key is absent and create is true. Otherwise digesting is null when nothing
            // is found.
            if (!_digesting.TryGetValue(key, out var digesting) & create)
            {
                digesting = DigestorFactory.CreateDkimDigestor(algorithm, method);
                digesting.WantBody = true;
                _digesting.Add(key, digesting);

                this.Trace("M3101-17: digestor " + key.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " created.");
            }

            return digesting;
        }

        protected override void OnHeaderCompleted(IEnumerable<IMimeHeader> headers)
        {
            base.OnHeaderCompleted(headers);

            // Only the outermost header block registers digestors. DKIM headers inside nested
            // parts are ignored.
            if (this.NestingLevel == 0)
            {
                foreach (var signature in headers.OfType<DkimSignatureHeader>())
                {
                    try
                    {
                        // A signature without an a or c tag passes null or simple here. Whatever
                        // the factory throws is caught below.
                        GetDigestor(signature.HashAlgorithm, signature.BodyCanon, true);

                    } catch (Exception x)
                    {
                        // A failure for one signature is logged, and the loop goes on with the
                        // remaining signatures.
                        Common.Log.CreateWarning()
                            .WithHeader("E3103-19: MIME digestor DKIM algorithm ("+ signature.HashAlgorithm + ", "+signature.BodyCanon+") was not supported:")
                            .WithExceptionData(x)
                            .WithData(signature.Value)
                            .Submit();
                    }
                }
            }
        }

        protected override void OnMessageBodyContent(byte[] buffer, int offset, int length)
        {
            base.OnMessageBodyContent(buffer, offset, length);
            // Bytes are written only when NestingLevel is above zero and the chunk is non-empty.
            // Every registered digestor receives the same bytes in turn.
            if (0 < this.NestingLevel && 0 < length)
            {
                foreach (var digestor in _digesting.Values)
                {
                    digestor.Write(buffer, offset, length);
                }
            }
        }
    }
}
