using System;
using System.Collections.Generic;
using System.Web;
using Common;
using Communication.Interfaces;
using Communication.Server.DAV.Data;

namespace Communication.Server.DAV.Factory
{
    /// <summary>
    /// Provides the default action selector for the server-side DAV context.
    /// The default action selector takes the name of the class, removes the
    /// "DAV_" prefix then uses the remaining part as the HTTP method.
    /// For example "DAV_GET" corresponds to the "GET" method.
    /// </summary>
    public class DAVActionSelector : IDAVActionSelector
    {
        /// <summary>
        /// Built once per process from DAVActionTypeSet; keys are the uppercase method names.
        /// </summary>
        private static readonly Dictionary<string, Type> _defaultactionmap;

        private readonly Dictionary<string, Type> _actionmap;

        static DAVActionSelector()
        {
            _defaultactionmap = new Dictionary<string, Type>();
            foreach (var type in new DAVActionTypeSet().GetTypes())
            {
                if (type.Name.StartsWith("DAV_"))
                {
                    // Add throws if two types map to the same method name, failing the static
                    // constructor.
                    _defaultactionmap.Add(type.Name.Substring(4).ToUpper(), type);
                }
                else
                {
                    Log.Warning("[{0}] bad typename [{1}], expected 'DAV_' prefix.", typeof(DAVActionSelector).Name, type.Name);
                }
            }
        }

        public DAVActionSelector()
        {
            _actionmap = new Dictionary<string, Type>();
        }

        /// <summary>
        /// Per-instance registrations override the defaults for the same method; the latest call
        /// wins.
        /// </summary>
        public void RegisterAction<T>(string method)
        {
            method = method.ToUpper();
            _actionmap[method] = typeof(T);
        }

        /// <param name="davc">Object to deal with the context.</param>
        public IDAVAction SelectAction(DAVContext davc)
        {
            var method = davc.Context.Request.HttpMethod.ToUpper();
            var type = SelectActionType(method, davc);
            if (type != null)
            {
                // The cast yields null if the registered type is not a DAVAction.
                return CreateAction(type, davc);
            }
            // Unknown methods are rejected with status 403.
            throw new DAVException(403, "E4340-02: method " + method.Quote() + " was not supported.");
        }

        public static IEnumerable<string> GetSupportedActions()
        {
            return _defaultactionmap.Keys;
        }

        protected virtual Type SelectActionType(string method, DAVContext davc)
        {
            if (!_actionmap.TryGetValue(method, out Type type))
            {
                _defaultactionmap.TryGetValue(method, out type);
            }
            return type;
        }

        /// <summary>
        /// Creates the action.
        /// </summary>
        private DAVAction CreateAction(Type type, DAVContext davc)
        {
            // The type must have a public constructor taking a DAVContext, or CreateInstance
            // throws.
            return Activator.CreateInstance(type, new object[] { davc }) as DAVAction;
        }
    }
}
