/*
 * Supplies generated proxy and stub types for key-store service interfaces and instantiates them.
 * The code generator is resolved from ObjectFactory on first use. Proxy types are cached per
 * interface in a locked map of lazy values, so each proxy type is built once even when callers
 * race. Stub types are requested from the generator on every call.
 */
using Common;
using Security.Interfaces.Factory;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace Security.Serialization
{
    public static class KeyStoreServiceSerializerFactory
    {
        private class LazyType : Lazy<Type>
        {
            public LazyType(Func<Type> argument) : base(argument)
            {
            }
        }
        private class GeneratedTypeMap : Dictionary<Type, LazyType>
        {
        }
        private static readonly Lazy<IKeyStoreSerializationCodeGenerator> _generator;
        private static readonly GeneratedTypeMap _proxies;
        private static readonly GeneratedTypeMap _stubs;

        static KeyStoreServiceSerializerFactory()
        {
            _generator = new(() => ObjectFactory.GetService<IKeyStoreSerializationCodeGenerator>());
            _proxies = new();
            _stubs = new();
        }

        private static IKeyStoreSerializationCodeGenerator Generator => _generator.Value;

        public static object CreateProxy(Security.Interfaces.IRemotePrincipalTerminal terminal, string handle, Type iftype)
        {
            LazyType lazy;
            // The lock covers only the lookup and insertion. The type itself is built outside the
            // lock by lazy.Value, so a slow generation for one interface does not hold up lookups
            // for others.
            lock (_proxies)
            {
                if (!_proxies.TryGetValue(iftype, out lazy))
                {
                    lazy = new(() => BuildProxy(iftype));
                    _proxies.Add(iftype, lazy);
                }
            }
            // The generated proxy type needs a public constructor that accepts the terminal and
            // the handle, in that order.
            return Activator.CreateInstance(lazy.Value, terminal , handle);
        }

        public static Type GetStubType(Type iftype)
        {
            return Generator.GetStub(iftype);
        }

        public static KeyStoreServiceServerStub CreateStub(IServiceProvider sp, Type itf)
        {
           // The stub type needs a constructor that takes the service provider. The cast fails
           // unless the type derives from KeyStoreServiceServerStub.
           return (KeyStoreServiceServerStub)Activator.CreateInstance(GetStubType(itf), sp);
        }

        private static Type BuildProxy(Type iftype)
        {
            return Generator.GetProxy(iftype);
        }
    }
}
