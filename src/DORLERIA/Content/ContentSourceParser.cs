/*
 * Turns a stream content's Source specifier into a readable stream over a repository. With no
 * specifier, the content's original digest addresses the repository directly. Otherwise a small
 * state machine scans space-separated tokens for the private marker followed by exactly one Base32
 * key. It then opens the repository read stream for that key through the
 * IEncryptedContentReadStream service, passing the original digest.
 */
using DORLERIA.Interfaces;
using DORLERIA.Namespaces;
using DORLERIA.Repositories;
using Common;
using System;
using System.IO;

namespace DORLERIA.Content
{
    /// <summary>
    /// Converts an internal Source attribute into a stream to be used as the
    /// underlying content of a stream content object.
    /// </summary>
    public class ContentSourceParser
    {
        public IStreamRepository Repository { get; private set; }

        public ContentSourceParser(IStreamRepository repository)
        {
            Repository = repository;
        }

        /// <summary>
        /// Only INamespace implementations are accepted, and the cast throws InvalidCastException
        /// if the namespace's repository is not an IStreamRepository.
        /// </summary>
        public ContentSourceParser(INamespaceIO n)
        {
            if (n is INamespace ni)
                Repository = (IStreamRepository)(ni.Repository);
            else throw new ArgumentException($"unable to derive repository from namespace object.");
        }

        /// <summary>
        /// Evaluates a Content Source Specifier and returns a stream from the Repository
        /// </summary>
        /// <param name="sc"></param>
        /// <returns></returns>
        public Stream Parse(IStreamContent sc)
        {
            var src = sc.Source;

            // With no Source specifier, the original digest itself is the repository key, and the
            // plain read stream is returned.
            if (src == null)
                return new ContentReadStream(Repository, sc.OriginalDigest);

            const string CONTENT_SOURCE_TOKEN_PRIVATE = @"ec0";
            const string CONTENT_SOURCE_TOKEN_NONPUBLIC = @"f";

            var s = src.Split(' ');

            byte[] v = null;
            // The state is 0 while searching for the private marker, where other tokens are
            // skipped; 1 when the next token must be the key; and 2 once the key has been read.
            var state = 0;

            foreach (var token in s)
            {
                switch (state)
                {
                    case 0:
                        if (token == CONTENT_SOURCE_TOKEN_PRIVATE)
                            state = 1;
                        break;

                    case 1:
                        if (token == CONTENT_SOURCE_TOKEN_NONPUBLIC)
                            throw new NotSupportedException("non-public content source specifier is not supported.");
                        // For example, "ec0 ABCD" passes through state 1 with "ABCD", and v holds
                        // its Base32-decoded bytes.
                        v = Common.Base32Encoding.GetBytes(token);
                        state = 2;
                        break;

                    default:
                        // Any token after the key is rejected, so "ec0 ABCD more" throws here.
                        throw new Exception("invalid content source specifier.");
                }
            }

            // When the marker is missing, or the marker has no key after it, the state ends at 0
            // or 1 and the method falls through to the unsupported-specifier exception.
            if (state == 2)
            {
                var x = new ContentReadStream(Repository, v);
                return Common.ObjectFactory.GetService<IEncryptedContentReadStream>().Open(x, sc.OriginalDigest);
            }

            throw new NotSupportedException("unsupported content source specifier.");
        }
    }
}
