using Serialization.S4450;

namespace DRATAVEL.Serialization
{
    /// <summary>
    /// The binary serializer of the repository API objects (SELRARIASerializer); its
    /// serialize and deserialize calls are the IS4450Serializer extensions.
    /// </summary>
    public interface ICUBEBinarySerializer : IS4450Serializer
    {
    }
}
