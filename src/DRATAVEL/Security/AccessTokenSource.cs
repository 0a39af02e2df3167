using DRATAVEL.Data;
using Serialization.BER;
using System;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace DRATAVEL.Security
{
    /// <summary>
    /// An asynchronously callable source for CUBE access tokens.
    /// </summary>
    public class AccessTokenSource : IAccessTokenFactory
    {
        /// <summary>
        /// Factory method used to produce new tokens.
        /// </summary>
        private Func<Task<string>> Factory { get; }

        /// <summary>
        /// New source instance.
        /// </summary>
        public AccessTokenSource(Func<Task<string>> factory)
        {
            // The factory is kept as given; a null factory only fails when GetToken is called.
            Factory = factory;
        }

        /// <summary>
        /// Obtain an access token.
        /// </summary>
        public Task<string> GetToken()
        {
            // Each call invokes the factory again; tokens are neither cached nor reused here.
            return Factory.Invoke();
        }
    }
}
