/*
 * Serializes and logs ECAP messages in BER form. Both classes share one static type collection
 * built from ECAPNetworkTypeSet. The message subclass also writes a hex dump of each serialized
 * payload to the debug log when tracing is on.
 */
namespace Security.ECAP;

using Common;
using global::Serialization.BER;
using Security.Exceptions;
using Security.ECAP.Messages;
using Security.Interfaces;

internal class ECAPBERSerializer : BERSerializer, ISecurityProtocolSerializer
{
    private static BERSerializationTypeCollection _types = new BERSerializationTypeCollection(new ECAPNetworkTypeSet());

    public ECAPBERSerializer()
        : base(_types)
    {

    }
}

internal class ECAPMessageBERSerializer : ECAPBERSerializer
{
    public override byte[] Serialize(object m)
    {
        var message = base.Serialize(m);
        // The trace check uses the runtime type, so a subclass follows its own trace setting.
        if (ClassTrace.IsTraceEnabled(GetType()))
        {
            // write out serialized message.
            Log.CreateDebug()
                .WithHeader("[ECAPBERSerializer] serialized [{0}] {1} bytes:", m.GetType().Name, message.Length)
                .WithData(HexDump.Convert(message, 16))
                .Submit();
        }

        return message;
    }
}
