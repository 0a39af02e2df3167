/*
 * Builds network components from configuration and starts them. Apply hands a configuration file
 * to ConfigurationLoader for the given adapter. ApplyDocument and ApplyElement build one component
 * per child element of an XML document and defer every Start call until all of them exist, while
 * ParseIPEndPoint turns address:port text into an endpoint.
 */
using System;
using Common;
using System.Net;
using System.Xml;
using System.Linq;
using System.Reflection;
using BRIVOTEC.Network;
using System.Net.Sockets;
using System.Collections.Generic;

namespace BRIVOTEC.Utilities
{
    internal class Configuration4052
    {
        /// <summary>
        /// Loads brivotec.xml when no file name is given. Every failure is logged rather than
        /// thrown.
        /// </summary>
        public static void Apply(INetworkAdapter adapter, string filename = null)
        {
            try
            {
                var loader = new ConfigurationLoader()
                    .WithFile(filename ?? "brivotec.xml");

                loader.Apply(adapter);
            }
            catch (Exception x)
            {
                Log.CreateError().WithHeader("E4052-16: configuration application error: " + x.Message).WithExceptionData(x).Submit();
            }
        }
        private static void ApplyDocument(INetworkAdapter adapter, XmlDocument dom)
        {
            // Start calls are collected first and then run in document order. An exception from
            // any element ends the loop, so no collected Start runs.
            List<Action> actions = new List<Action>();
            foreach (var e in dom.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                ApplyElement(actions, adapter, e);
            }

            foreach(var a in actions)
            {
                a();
            }
        }
        private static void ApplyElement(List<Action> actions, INetworkAdapter adapter, XmlElement e)
        {
            // Elements whose local name resolves to no type are skipped without error.
            if (PartialTypeResolver.Resolve(e.LocalName) is Type type)
            {
                Log.Highlight("M4052-15: component [" + type.Name + "] ...");
                if (type.GetConstructors().FirstOrDefault() is ConstructorInfo ci)
                {
                    var parameters = new List<object>();
                    foreach (var pi in ci.GetParameters())
                    {
                        Log.Highlight("M4052-15: parameter [" + pi.Name + "] ...");
                        // GetAttribute yields an empty string for a missing attribute, so absent
                        // and blank attributes are treated alike. A non-blank attribute must
                        // target a string or IPEndPoint parameter; a missing one is allowed only
                        // for an INetworkAdapter parameter, which receives the adapter.
                        if (e.GetAttribute(pi.Name) is string attribute_content && !String.IsNullOrWhiteSpace(attribute_content))
                        {
                            if (typeof(string).IsAssignableFrom(pi.ParameterType))
                            {
                                parameters.Add(attribute_content);
                            }
                            else if (typeof(IPEndPoint).IsAssignableFrom(pi.ParameterType))
                            {
                                parameters.Add(ParseIPEndPoint(attribute_content));
                            }
                            else
                            {
                                throw new NotSupportedException("E4052-13: parameter type [" + pi.ParameterType + "] was not supported.");
                            }
                        }
                        else if (pi.ParameterType == typeof(INetworkAdapter))
                        {
                            parameters.Add(adapter);
                        }
                        else
                        {
                            throw new NotSupportedException("E4052-17: parameter type [" + pi.ParameterType + "] was not supported.");
                        }
                    }

                    var component = ci.Invoke(parameters.ToArray());
                    if (type.GetMethod("Start", BindingFlags.Public | BindingFlags.Instance) is MethodInfo mi)
                    {
                        // The component is captured so its Start runs, with no arguments, in the
                        // second pass of ApplyDocument.
                        actions.Add(() => mi.Invoke(component, new object[0]));
                    }
                }
                else
                {
                    throw new NotSupportedException("E4052-14: constructor not found in type [" + type.Name + "].");
                }
            }
        }
        /// <summary>
        /// Text before the first colon is parsed as the IP address and the text after it as the
        /// port. A port part of 8080 gives port 8080; without a colon the indexing fails, and a
        /// port above 65535 makes the IPEndPoint constructor throw.
        /// </summary>
        public static IPEndPoint ParseIPEndPoint(string svalue)
        {
            var splits = svalue.Split(':');
            IPAddress address = IPAddress.Parse(splits[0]);
            int port = int.Parse(splits[1]);
            return new IPEndPoint(address, port);
        }
    }
}
