/*
 * Base for server-side stubs. A subclass's Transact reads the request's arguments, calls the
 * service found through the provider given at construction, and returns the response started by
 * PrepareResponse.
 */
using Security.Interfaces;
using System;

namespace Security.Serialization
{
    public abstract class KeyStoreServiceServerStub : IKeyStoreServiceServerStub
    {
        protected readonly IServiceProvider _target;

        public abstract ServiceResponse Transact(ServiceRequest request);
           
        public KeyStoreServiceServerStub(IServiceProvider target)
        {
            _target = target;
        }

        /// <summary>
        /// Only the interface type and method name are copied. The handle and elements stay behind,
        /// so results must be added with Set.
        /// </summary>
        protected ServiceResponse PrepareResponse(ServiceRequest request)
        {
            return new ServiceResponse()
            {
                InterfaceType = request.InterfaceType,
                MethodName = request.MethodName
            };
        }
    }
}
