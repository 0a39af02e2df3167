using System.Security.Cryptography;

namespace DORLERIA.Streams.Data
{
    /// <summary>
    /// Holds a protection method with an optional content key and key source; the one-argument
    /// constructor sets only the method.
    /// </summary>
    public class ProtectionParameters
    {
        public ProtectionMethod Method;
        public byte[] ContentKey;
        public object KeySource;
        public ProtectionParameters() { }
        public ProtectionParameters(ProtectionMethod method)
        {
            Method = method;
            return;
        }
    }
}
