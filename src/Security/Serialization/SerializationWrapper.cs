/*
 * Wraps a security-protocol terminal so that protocol messages cross it as byte arrays. Messages
 * leaving Start and Process are serialized. Incoming messages are deserialized before the inner
 * terminal sees them. Identifier, disposition, parameters and results pass straight through to the
 * inner terminal.
 */
using Security.Interfaces;

namespace Security.Serialization
{
    internal class SerializationWrapper : ISecurityProtocolTerminal
    {
        private ISecurityProtocolSerializer Serializer { get; }
        internal ISecurityProtocolTerminal Terminal { get; }

        public SerializationWrapper(ISecurityProtocolTerminal terminal, ISecurityProtocolSerializer serializer)
        {
            Terminal = terminal ?? throw new System.ArgumentNullException();
            Serializer = serializer ?? throw new System.ArgumentNullException();
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Disposing the wrapper always disposes the wrapped terminal, whatever value the flag
            // has.
            Terminal.Dispose();
        }

        public object Identifier => Terminal.Identifier;

        public SecurityProtocolDisposition Disposition => Terminal.Disposition;

        public object Start()
        {
            return Serializer.Serialize(Terminal.Start());
        }

        public object Process(object m)
        {
            // A null message is handed on as null without deserializing. A non-null message must
            // be a byte array, or the cast throws.
            var pm = m == null ? null : Serializer.Deserialize((byte[])m);
            var rsp = Terminal.Process(pm);
            // A null reply from the inner terminal is returned as null rather than serialized.
            return rsp == null ? null : Serializer.Serialize(rsp);
        }

        public void SetParameter(string key, object value)
        {
            Terminal.SetParameter(key, value);
        }

        public object GetResult(string key)
        {
            return Terminal.GetResult(key);
        }
    }
}
