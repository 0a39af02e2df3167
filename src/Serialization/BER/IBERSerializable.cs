using System.Numerics;
using System.Security.Cryptography;

namespace Serialization.BER
{
    /// <summary>
    /// Interface for the BER serialized objects
    /// </summary>
    public interface IBERSerializable
    {
        /// <summary>
        /// Reading and writing must agree on field order for a value to round-trip.
        /// </summary>
        void ReadBer(BERReader reader);
        void WriteBer(BERWriter writer);
    }
}
