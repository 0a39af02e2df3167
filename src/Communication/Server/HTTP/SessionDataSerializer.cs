/*
 * Converts session-related objects to and from UTF-8 JSON, tagging each with a content type
 * string. A subclass supplies that string for each purpose through GetContentType. TrySerialize
 * picks the content type from the object's runtime type, and Deserialize picks the target type by
 * comparing the given content type with the same four strings. The subclass must therefore return
 * stable, distinct values for each purpose.
 */
using System;
using System.IO;
using System.Text;

using Newtonsoft.Json;

using Common;

using Communication.Interfaces;

namespace Communication.Server.HTTP
{
    public abstract class SessionDataSerializer : ISessionDataSerializer
    {
        /// <summary>
        /// These properties call GetContentType on every access rather than caching the result.
        /// </summary>
        string        _sessioncontenttype         => GetContentType("session");
        string        _servercontenttype          => GetContentType("server");
        string        _sessionauthenticationdata   => GetContentType("authentication-data");
        string        _sharedsession              => GetContentType("shared-session");

        public abstract string GetContentType( object purpose );


        /// <summary>
        /// Returns false and sets both outputs to null for unsupported objects; it does not throw
        /// for them.
        /// </summary>
        public bool TrySerialize( object sessionobject, out string contenttype, out byte[] content )
        {
        bool serialized = true;

            if(sessionobject is SessionManifest session)
            {
                contenttype = _sessioncontenttype;
                content     = SerializeJSON<SessionManifest>(session);
            }
            else if(sessionobject is ServerManifest server)
            {
                contenttype = _servercontenttype;
                content     = SerializeJSON<ServerManifest>(server);
            }
            else if(sessionobject is SessionAuthenticationData data)
            {
            // Origin is cleared so the serialized form leaves it out. It is restored in finally,
            // so the caller's object is unchanged even if serialization throws.
            var origin = data.Origin;

                try
                {
                    data.Origin = null;

                    contenttype = _sessionauthenticationdata;
                    content     = SerializeJSON<SessionAuthenticationData>(data);
                }
                finally { data.Origin = origin; }
            }
            else if(sessionobject is SharedSessionDescriptor ssd)
            {
                contenttype = _sharedsession;
                content     = SerializeJSON<SharedSessionDescriptor>(ssd);
            }
            else
            {
                contenttype = null;
                content     = null;
                serialized  = false;
            }

            return serialized;
        }

        /// <summary>
        /// Throwing counterpart of TrySerialize, used by the single-argument overload below.
        /// </summary>
        public void Serialize( object sessionobject, out string contenttype, out byte[] content )
        {
            if(!TrySerialize(sessionobject, out contenttype, out content))
                throw new ArgumentException("E2200-03: session data serialization object ["+ sessionobject +"] not possible.");
        }

        /// <summary>
        /// Discards the content type, so the caller must know it separately to deserialize the
        /// bytes later.
        /// </summary>
        public byte[] Serialize( object sessionobject )
        {
        byte[]  content;
        string  contenttype;

            Serialize(sessionobject, out contenttype, out content);

            return content;
        }

        /// <summary>
        /// Content types are compared by string equality, checked in the same order as in
        /// serialization. An unmatched type throws NotSupportedException.
        /// </summary>
        public object Deserialize(string contenttype, byte[] content)
        {
        object value;

            if(contenttype == _sessioncontenttype)
            {
            // Parses session manifests inline rather than through DeserializeJSON, so parse
            // failures for them carry their own error code.
            var session = JsonConvert.DeserializeObject<SessionManifest>(Encoding.UTF8.GetString(content));

                if(session == null)
                    throw new ArgumentException("E2163-24: session manifest parsing error.");

                value = session;
            }
            else if(contenttype == _servercontenttype)
            {
                value = DeserializeJSON<ServerManifest>(content);
            }
            else if(contenttype == _sessionauthenticationdata)
            {
                value = DeserializeJSON<SessionAuthenticationData>(content);
            }
            else if(contenttype == _sharedsession)
            {
                value = DeserializeJSON<SharedSessionDescriptor>(content);
            }
            else throw new NotSupportedException("E2163-23: session content type "+ (contenttype.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) ?? "unspecified") +" is not supported.");

            return value;
        }

        byte[] SerializeJSON<T>( T argument )
        {
        // Produces indented JSON, which is then encoded as UTF-8 bytes.
        var json = JsonConvert.SerializeObject(argument, Formatting.Indented);

            using(var s = new MemoryStream())
            {
                s.Write(Encoding.UTF8.GetBytes(json));

                return s.ToArray();
            }
        }

        T DeserializeJSON<T>( byte[] content )
        {
        // A JSON literal null, or content that deserializes to null, is rejected with an
        // ArgumentException rather than returned.
        T value = JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(content));

            if(value == null)
                throw new ArgumentException("session manifest parsing error.");

            return value;
        }
    }
}
