/*
 * Exception carrying only a message; the UDP client creates it when its socket closes.
 */
using System;
namespace Communication.Client.UDP
{
    public class UdpConnectionClosedException : Exception
    {
        public UdpConnectionClosedException(string message)
            : base(message)
        {
        }
    }
}
