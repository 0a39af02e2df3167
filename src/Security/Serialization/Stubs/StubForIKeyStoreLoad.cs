/*
 * Server-side stub for IKeyStoreLoad. It gets the implementation from the service provider,
 * switches on the request's method name, reads that method's arguments in the order
 * ProxyForIKeyStoreLoad wrote them, and calls the implementation. Methods with a result set it
 * into the prepared response, while those without one leave the response empty. A method name with
 * no case here throws NotSupportedException, so adding a method to the interface and the proxy
 * also needs a case in this switch.
 */
using System;

using Common;

using Security.Interfaces;
using Security.Interfaces.KeyStores;

namespace Security.Serialization.Stubs
{
    /// <summary>
    /// Implementation of a stub object for the key store messaging protocol.
    /// </summary>
    public class StubForIKeyStoreLoad : KeyStoreServiceServerStub
    {
        public StubForIKeyStoreLoad(IServiceProvider target)
            : base(target)
        {
        }

        public override ServiceResponse Transact(ServiceRequest request)
        {
            // The implementation is resolved on each call from the provider that was passed to the
            // base constructor.
            IKeyStoreLoad target = this._target.GetService<IKeyStoreLoad>();

            ServiceResponse response = PrepareResponse(request);
            switch (request.MethodName)
            {
                case "Open":
                    {
                        byte[] keyid = request.Get<byte[]>();
                        Key returnval = target.Open(keyid);
                        response.Set(returnval);
                    }
                    break;
                case "OpenStatic":
                    {
                        String label = request.Get<String>();
                        Key returnval = target.OpenStatic(label);
                        response.Set(returnval);
                    }
                    break;
                case "LoadKey":
                    {
                        // LoadKey's argument is read as an object, so it reaches the
                        // implementation with whatever runtime type the serializer restored.
                        object argument = request.Get<object>();
                        Key returnval = target.LoadKey(argument);
                        response.Set(returnval);
                    }
                    break;

                case "Import":
                    {
                        Key hkey = request.Get<Key>();
                        Key returnval = target.Import(hkey);
                        response.Set(returnval);
                    }
                    break;
                case "Export":
                    {
                        Key key = request.Get<Key>();
                        // Export reads the key and then the untyped format, mirroring the proxy's
                        // Set order.
                        object format = request.Get<object>();
                        byte[] returnval = target.Export(key, format);
                        response.Set(returnval);
                    }
                    break;
                case "Delete":
                    {
                        Key key = request.Get<Key>();
                        // Delete has no result, so the response is returned with nothing set.
                        target.Delete(key);
                    }
                    break;
                case "Save":
                    {
                        Key key = request.Get<Key>();
                        String label = request.Get<String>();
                        target.Save(key, label);
                    }
                    break;
                case "SetExportable":
                    {
                        Key key = request.Get<Key>();
                        // The key is read before the bool, matching the order in which the proxy
                        // sets them.
                        bool exportable = request.Get<bool>();
                        target.SetExportable(key, exportable);
                    }
                    break;
                case "IsExportable":
                    {
                        Key key = request.Get<Key>();
                        bool returnval = target.IsExportable(key);
                        response.Set(returnval);
                    }
                    break;
                case "IsPersisted":
                    {
                        Key key = request.Get<Key>();
                        bool returnval = target.IsPersisted(key);
                        response.Set(returnval);
                    }
                    break;
                case "HasLabel":
                    {
                        Key key = request.Get<Key>();
                        String label = request.Get<String>();
                        bool returnval = target.HasLabel(key, label);
                        response.Set(returnval);
                    }
                    break;
                case "RemoveLabel":
                    {
                        Key key = request.Get<Key>();
                        String label = request.Get<String>();
                        target.RemoveLabel(key, label);
                    }
                    break;
                // Any other method name ends the request with this exception instead of an empty
                // response. This includes a name added to the proxy without a matching case here.
                default:
                    throw new NotSupportedException("E4084-01: stub method " + request.MethodName + " was not supported.");
            }

            return response;
        }
    }
}
