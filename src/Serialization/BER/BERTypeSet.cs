/*
 * Names the BER serialization types in a private static array, with BERExtensions added through
 * the IncludeType attribute.
 */
using Common;
using Common.Tokens;

namespace Serialization.BER
{
    [IncludeType(typeof(BERExtensions))]
    public class BERTypeSet
    {
        private static readonly System.Type[] _types = { typeof(BERSerializationAttribute), typeof(BERReader), typeof(BERWriter), typeof(BERSerializer), typeof(IBERSerializable) };
    }
    
}
