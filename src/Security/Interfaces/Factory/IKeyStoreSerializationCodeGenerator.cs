/*
 * Contract mapping an interface type to proxy and stub types, configured by settable
 * source-destination and namespace strings.
 */
using System;
using Common;

namespace Security.Interfaces.Factory
{

    [ObjectFactory]
    public interface IKeyStoreSerializationCodeGenerator
    {
        String SourceDestination { get; set; }
        String Namespace { get; set; }

        Type GetProxy(Type itf);
        Type GetStub(Type itf);
    }

}
