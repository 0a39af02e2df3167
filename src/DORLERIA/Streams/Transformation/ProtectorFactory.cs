using System;
using System.IO;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Protection;

namespace DORLERIA.Streams.Transformation
{
    /// <summary>
    /// Opens the protection stream for a protection method over a stored stream (reading) or a
    /// destination (writing); the range limits reading to one segment of the stored stream.
    /// </summary>
    internal static class ProtectorFactory
    {
        public static Stream Open(Stream stream, ProtectionParameters parameters, StreamRange range)
        {
            switch (parameters?.Method ?? ProtectionMethod.None)
            {
                case ProtectionMethod.None:
                    return stream;
                case ProtectionMethod.SP4253:
                    return new SP4253(stream, parameters, range);
                default:
                    throw new NotSupportedException("E4259-26: protection method " + parameters.Method + " was not supported.");
            }
        }
    }
}
