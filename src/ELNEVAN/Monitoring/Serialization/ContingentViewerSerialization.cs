/*
 * Handles the viewer's JSON with Newtonsoft.Json: indented output, a type name on every object,
 * null values omitted, and a custom binder. Incoming type names resolve only against the viewer's
 * interface type set, and any other name throws. Outgoing names are the type's full name with no
 * assembly. The string and stream methods share one settings object. The stream writer uses UTF-8
 * without a byte order mark and closes the stream unless leaveopen is set. Reading disposes its
 * reader and with it the stream passed in.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using ELNEVAN.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using Common;

namespace ELNEVAN.Monitoring.Serialization
{
    internal class ContingentViewerSerialization
    {
        public static ITypeSet InterfaceTypeSet = new ContingentViewerInterfaceTypeSet();

        /// <summary>
        /// One binder is created lazily and shared by every instance.
        /// </summary>
        private static readonly Lazy<ISerializationBinder> _binder = new Lazy<ISerializationBinder>(() => new BindHelper());

        public JsonSerializerSettings Settings { get; private set; }
        protected ISerializationBinder Binder => _binder.Value;

        #region Construction

        public ContingentViewerSerialization()
        {
            Settings = new JsonSerializerSettings();
            Settings.SerializationBinder = Binder;
            Settings.Formatting = Newtonsoft.Json.Formatting.Indented;
            // Objects carry a "$type" entry. Together with the binder, this is how a POST body
            // becomes a ViewerRequest, and why an unknown type name fails deserialization.
            Settings.TypeNameHandling = TypeNameHandling.Objects;
            Settings.NullValueHandling = NullValueHandling.Ignore;
        }

        #endregion

        /// <summary>
        /// Deserialize a single JSON value
        /// </summary>
        public object? Deserialize(string argument)
        {
            return JsonConvert.DeserializeObject(argument, Settings);
        }

        /// <summary>
        /// Serialize a single JSON value
        /// </summary>
        public string Serialize(object? argument)
        {
            return JsonConvert.SerializeObject(argument, Settings);
        }

        public void Serialize(object value, Stream s, bool leaveopen = false)
        {
            // false turns off the byte order mark, so the response starts directly with JSON.
            Encoding utf8 = new UTF8Encoding(false);
            using (var writer = new StreamWriter(s, utf8, 16384, leaveopen))
            using (var jwriter = new JsonTextWriter(writer))
            {
                CreateSerializer().Serialize(jwriter, value);
                // Flushes buffered JSON into the stream before the writers are disposed.
                jwriter.Flush();
            }
        }

        public object? Deserialize(Stream s)
        {
            // Disposing the StreamReader also closes the stream it reads, such as the request
            // input stream.
            using (var reader = new StreamReader(s))
            using (var jreader = new JsonTextReader(reader))
                return CreateSerializer().Deserialize(jreader);

        }

        private JsonSerializer CreateSerializer() => JsonSerializer.Create(Settings);

        #region Binding
        
        private class BindHelper : SerializationBinder, ISerializationBinder
        {
            /// <summary>
            /// The assembly name is ignored; only the type name is matched against the interface
            /// type set.
            /// </summary>
            public override Type BindToType(string? assemblyName, string typeName)
            {
                if (PartialTypeResolver.TryResolve(typeName, InterfaceTypeSet.GetTypes(), out var type))
                    return type;

                throw new NotSupportedException($"E4777-08: CUBE viewer type [{typeName}] was not resolved.");
            }

            /// <summary>
            /// A null assembly name leaves only the full type name in "$type", which BindToType
            /// then resolves on the way back in.
            /// </summary>
            public override void BindToName(Type type, out string? aname, out string? typekey)
            {
                aname = null;
                typekey = type.FullName;
            }
        }
        #endregion
    }
}
