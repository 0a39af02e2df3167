/*
 * Connection that can switch from HTTP to raw mode for a service, with keyed timeouts, session
 * extension and closing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;

namespace Communication.Server.HTTP.Abstract
{
    public interface IRawSocketContext
    {
        Int32 ID { get; }
        Boolean IsConnected { get; }
        Stream Socket { get; }
        Task SwitchToRawMode(IRawSocketService ws, Object rsparam);
        /// <summary>
        /// The key identifies the timeout, so ClearTimeout can cancel it with the same key.
        /// </summary>
        void SetTimeout(Object key, Double timeout, Action callback);
        void ClearTimeout(Object key);
        void ExtendSession();

        void Close();
    }
}
