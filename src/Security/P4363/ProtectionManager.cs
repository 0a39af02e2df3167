using Common;
using Common.Stateful;
using System;
using System.Collections.Generic;

namespace Security.P4363
{
    public class ProtectionManager
        : StatefulObject
    {
        // FIELDS

        private readonly Dictionary<String, IDatabaseProtectionService> _servicemap;
        private static readonly Lazy<ProtectionManager> _instance = new(() => new ProtectionManager());

        // PROPERTIES

        /// <summary>
        /// Return the shared protection manager.
        /// </summary>
        public static ProtectionManager Instance
        {
            get { return _instance.Value; }
        }

        // CONSTRUCTORS

        private ProtectionManager()
        {
            _servicemap = new Dictionary<String, IDatabaseProtectionService>();
            // "password" is registered up front; RegisterService can replace it.
            _servicemap.Add("password", new PasswordProtectionService());
        }

        /// <summary>
        /// Register a new protection service for key-encrypting-key instances.
        /// </summary>
        /// <param name="methodname">protection method name.</param>
        /// <param name="service">service instance.</param>
        public void RegisterService(String methodname, IDatabaseProtectionService service)
        {
            // An existing name is overwritten without error. Names are case-sensitive under the
            // default string comparer.
            _servicemap[methodname] = service;
        }

        /// <summary>
        /// Lookup and return a protection service.
        /// </summary>
        /// <param name="methodname">protection method.</param>
        /// <returns>registered service.</returns>
        public IDatabaseProtectionService GetService(String methodname)
        {
            if (_servicemap.TryGetValue(methodname, out IDatabaseProtectionService? service))
            {
                return service;
            }
            // Unknown names throw rather than return null.
            throw new NotSupportedException("E4247-04: protection method " + methodname.Quote() + " was not supported by any service.");
        }
    }
}
