/*
 * A relaxed digestor that hashes with SHA-256. OpenHash runs lazily on the first write or value
 * read.
 */
using System.Security.Cryptography;
using Serialization.MIME.Abstract;

namespace Serialization.MIME.Digestors
{
    internal class Sha256RelaxedDigestor : RelaxedDigestor
    {
        public Sha256RelaxedDigestor(string key) : base(key)
        {
        }

        protected override HashAlgorithm OpenHash()
        {
            return SHA256.Create();
        }
    }
}
