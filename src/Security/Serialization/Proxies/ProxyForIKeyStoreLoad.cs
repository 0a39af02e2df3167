/*
 * Client proxy that exposes IKeyStoreLoad over the messaging channel. Opening, importing,
 * exporting, saving, labelling and deleting keys are each packed into a ServiceRequest carrying
 * the method name that StubForIKeyStoreLoad switches on. Methods that return void still send a
 * request and wait for Transact, then discard the reply. The Set order in each method matches the
 * Get order in the matching stub case.
 */
using System;


using Security.Interfaces;
using Security.Interfaces.KeyStores;

namespace Security.Serialization.Proxies
{
    /// <summary>
    /// Implementation of a proxy for the key store messaging protocol.
    /// </summary>
    public class ProxyForIKeyStoreLoad : KeyStoreServiceClientProxy, IKeyStoreLoad
    {
        public ProxyForIKeyStoreLoad(IRemotePrincipalTerminal terminal, String handle)
            : base(terminal, handle)
        {
        }

        public Key Open(byte[] keyid)
        {
            ServiceRequest req = this.CreateRequest(typeof(IKeyStoreLoad), "Open");
            req.Set(keyid);

            Key returnval = this.Transact(req).Get<Key>();
            return returnval;
        }

        public Key OpenStatic(string label)
        {
            ServiceRequest req = this.CreateRequest(typeof(IKeyStoreLoad), "OpenStatic");
            req.Set(label);

            Key returnval = this.Transact(req).Get<Key>();
            return returnval;
        }

        /// <summary>
        /// The argument is sent as a plain object, and the stub reads it back with
        /// Get&lt;object&gt;. Whatever type is passed must therefore be one the serializer can
        /// write and restore.
        /// </summary>
        public Key LoadKey(object argument)
        {
            ServiceRequest req = this.CreateRequest(typeof(IKeyStoreLoad), "LoadKey");
            req.Set(argument);

            Key returnval = this.Transact(req).Get<Key>();
            return returnval;
        }


        public Key Import(Key hkey)
        {
            ServiceRequest req = this.CreateRequest(typeof(IKeyStoreLoad), "Import");
            req.Set(hkey);

            Key returnval = this.Transact(req).Get<Key>();
            return returnval;
        }

        /// <summary>
        /// format is likewise sent untyped, after the key. The stub passes it on to Export as an
        /// object.
        /// </summary>
        public byte[] Export(Key key, object format)
        {
            ServiceRequest req = this.CreateRequest(typeof(IKeyStoreLoad), "Export");
            req.Set(key);
            req.Set(format);

            byte[] returnval = this.Transact(req).Get<byte[]>();
            return returnval;
        }

        /// <summary>
        /// Delete, Save, SetExportable and RemoveLabel return nothing. Transact still runs, and
        /// this method returns only after Transact has returned its reply.
        /// </summary>
        public void Delete(Key key)
        {
            ServiceRequest req = this.CreateRequest(typeof(IKeyStoreLoad), "Delete");
            req.Set(key);

            this.Transact(req);
        }

        public void Save(Key key, string label)
        {
            ServiceRequest req = this.CreateRequest(typeof(IKeyStoreLoad), "Save");
            req.Set(key);
            req.Set(label);

            this.Transact(req);
        }

        /// <summary>
        /// The flag is sent as a bool after the key, and the stub reads a Key and then a bool.
        /// </summary>
        public void SetExportable(Key key, bool exportable)
        {
            ServiceRequest req = this.CreateRequest(typeof(IKeyStoreLoad), "SetExportable");
            req.Set(key);
            req.Set(exportable);

            this.Transact(req);
        }

        public bool IsExportable(Key key)
        {
            ServiceRequest req = this.CreateRequest(typeof(IKeyStoreLoad), "IsExportable");
            req.Set(key);

            bool returnval = this.Transact(req).Get<bool>();
            return returnval;
        }

        public bool IsPersisted(Key key)
        {
            ServiceRequest req = this.CreateRequest(typeof(IKeyStoreLoad), "IsPersisted");
            req.Set(key);

            bool returnval = this.Transact(req).Get<bool>();
            return returnval;
        }

        /// <summary>
        /// HasLabel and RemoveLabel both send the key and then the label, which is the order the
        /// stub reads them in.
        /// </summary>
        public bool HasLabel(Key key, string label)
        {
            ServiceRequest req = this.CreateRequest(typeof(IKeyStoreLoad), "HasLabel");
            req.Set(key);
            req.Set(label);

            bool returnval = this.Transact(req).Get<bool>();
            return returnval;
        }

        public void RemoveLabel(Key key, string label)
        {
            ServiceRequest req = this.CreateRequest(typeof(IKeyStoreLoad), "RemoveLabel");
            req.Set(key);
            req.Set(label);

            this.Transact(req);
        }
    }
}
