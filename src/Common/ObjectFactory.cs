/*
 * Keeps a lock-guarded map from a requested type, usually an interface, to an ObjectClassFactory,
 * and builds instances through it. Register fills the map by qualified name or by class type.
 * AddTypeFactory decides whether a new entry replaces an old one. CreateInstance, GetService and
 * their Try forms all look up the entry for the requested type; they differ in how a missing entry
 * or a wrong result is reported: an exception, null, or false. TryCreateInstance and
 * TryGetInstanceType also accept a non-interface type directly, with no registration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Common.Exceptions;
using Common.Implementation;
using Newtonsoft.Json.Linq;

namespace Common
{
    /// <summary>
    /// Factory.
    /// </summary>
    public static class ObjectFactory
    {
        /// <summary>
        /// Every access to _map in this class takes this lock.
        /// </summary>
        private readonly static object _lockobj;
        /// <summary>Factory registrations.</summary>
        private readonly static Dictionary<Type, ObjectClassFactory> _map;
        /// <summary>
        /// Verbose enables Trace output and is what ShowSelection reports; SetVerbose turns it on
        /// together with ShowAssemblyLoadingErrors.
        /// </summary>
        public static bool Verbose;
        public static bool ShowAssemblyLoadingErrors;

        static ObjectFactory()
        {
            _lockobj = new object();
            Verbose = false;
            ShowAssemblyLoadingErrors = false;
            _map = new Dictionary<Type, ObjectClassFactory>();
        }

        public static bool ShowSelection
        {
            get
            {
                return (Verbose);
            }
        }

        /// <summary>
        /// Because of the Conditional attribute, calls and their argument expressions are removed
        /// from builds without DEBUG defined; in debug builds, output still requires Verbose.
        /// </summary>
        [Conditional("DEBUG")]
        internal static void Trace(string format, params object[] args)
        {
            if (Verbose)
            {
                Log.Debug("OFA: " + format, args);
            }
        }

        internal static void Warning(string format, params object[] args)
        {
            Log.Warning(format, args);
        }

        public static void SetVerbose()
        {
            Verbose = true;
            ShowAssemblyLoadingErrors = true;
        }

        public static void Register(Type type, string qualifiedname)
        {
            ObjectFactory.AddTypeFactory(type, new ObjectClassFactory(qualifiedname));
        }

        public static void Register(Type iftype, Type classtype)
        {
            ObjectFactory.AddTypeFactory(iftype, new ObjectClassFactory(classtype));
        }

        /// <summary>
        /// A class or other non-interface type resolves to itself without consulting the map. An
        /// interface resolves to its registered factory's InstanceType, or to null when it is
        /// unregistered.
        /// </summary>
        public static Type? TryGetInstanceType(Type keytype)
        {
            Type? type = null;
            if (!keytype.IsInterface)
            {
                type = keytype;
            }
            else if (ObjectFactory.TryGetFactory(keytype, out ObjectClassFactory? factory))
            {
                type = factory!.InstanceType;
            }
            return (type);
        }

        /// <summary>
        /// Throws ObjectFactoryException E2061-07 when typeof(T) has no registration; the
        /// constructor arguments are passed to the factory unchanged.
        /// </summary>
        public static T CreateInstance<T>(params object[] ctorarguments)
        {
            T result;
            if (ObjectFactory.TryGetFactory(typeof(T), out ObjectClassFactory? factory))
            {
                result = (T)factory!.CreateInstance(ctorarguments);
            }
            else
            {
                throw new ObjectFactoryException(
                    "E2061-07: object factory argument [" + typeof(T).FullName! +
                    "] was not matched by a corresponding implementation.");
            }
            return (result);
        }

        public static void CreateInstance<T>(out T result, params object[] ctorarguments)
        {
            result = ObjectFactory.CreateInstance<T>(ctorarguments);
        }

        /// <summary>
        /// Unlike CreateInstance, this builds the resolved instance type with Activator, so a
        /// concrete T needs no registration. For example,
        /// TryCreateInstance&lt;List&lt;int&gt;&gt;(out var l) builds a list directly, while an
        /// unregistered interface yields default and false.
        /// </summary>
        public static bool TryCreateInstance<T>(out T result, params object[] ctorarguments)
        {
            Type? instancetype;

            if (null != (instancetype = ObjectFactory.TryGetInstanceType(typeof(T))))
            {
#pragma warning disable CS8714
                result = (T)(Activator.CreateInstance(instancetype, ctorarguments)!);
#pragma warning restore CS8714
            }
            else
            {
                result = default(T)!;
            }

            // Returns true when an instance was produced; the else branch leaves a reference-type
            // result null, which makes this false.
            return (object.ReferenceEquals(result, null) == false);
        }

        /// <summary>
        /// Reads only an attribute declared directly on the type (inherit is false). A type without
        /// one gets a default attribute with Priority 0 and the default Mode.
        /// </summary>
        internal static ObjectFactoryAttribute GetFactoryAttribute(Type argtype)
        {
            return (argtype.GetCustomAttribute<ObjectFactoryAttribute>(false) ?? new ObjectFactoryAttribute());
        }

        /// <summary>
        /// Creates through the factory with no constructor arguments; an unregistered type returns
        /// null instead of throwing.
        /// </summary>
        public static object? GetService(Type type)
        {
            if (ObjectFactory.TryGetFactory(type, out ObjectClassFactory? factory))
            {
                object result = factory!.CreateInstance();
                return (ObjectFactory.ValidateServiceResult(result, type));
            }
            return (null);
        }

        /// <summary>
        /// Returns false both when nothing is registered and when the created object is not a T.
        /// </summary>
        public static bool TryGetService<T>(out T result)
            where T : class
        {
            object? service = ObjectFactory.GetService(typeof(T));
            if (service is T)
            {
                result = (T)service;
                return (true);
            }
            result = default(T)!;
            return (false);
        }

        public static T GetService<T>()
            where T : class
        {
            Type typeofiface = typeof(T);
            object? result = ObjectFactory.GetService(typeofiface);
            // A null result from an unregistered type throws E2061-05 here, before the type check
            // below can run.
            result = ObjectFactory.ValidateServiceResult(result!, typeofiface);
            if (!(result is T))
            {
                throw new ObjectFactoryException(
                    "E2061-06: object [" + result + "] does not implement [" + typeofiface.Name +
                    "] as requested:\n" +
                    "- type [" + result.GetType().AssemblyQualifiedName + "]");
            }
            return ((T)result);
        }

        /// <summary>
        /// On a miss, result is left as the dictionary's default, which is null.
        /// </summary>
        private static bool TryGetFactory(Type iface, out ObjectClassFactory? result)
        {
            bool found = false;
            lock (_lockobj)
            {
                if (_map.TryGetValue(iface, out result))
                {
                    found = true;
                }
            }
            return (found);
        }

        /// <summary>
        /// Replacement rules, in order. Re-registering a non-configurable entry with the same
        /// QualifiedName is ignored. Otherwise the new factory replaces the old one, and it
        /// inherits IsConfigurable when the old one had it, so a configurable entry overridden by a
        /// plain class registration stays configurable.
        /// </summary>
        private static void AddTypeFactory(Type iftype, ObjectClassFactory factory)
        {
            lock (_lockobj)
            {
                if (_map.TryGetValue(iftype, out ObjectClassFactory? existing))
                {
                    if (false == existing.IsConfigurable && existing.QualifiedName == factory.QualifiedName)
                    {
                        return;
                    }
                    if (existing.IsConfigurable && false == factory.IsConfigurable)
                    {
                        // Override class must support configuration.
                        factory.IsConfigurable = existing.IsConfigurable;
                    }
                }
                _map[iftype] = factory;
            }
        }

        /// <summary>
        /// Turns a null from creation into E2061-05 naming the requested type; any other value
        /// passes through unchanged.
        /// </summary>
        private static object ValidateServiceResult(object result, Type type)
        {
            if (result == null)
            {
                throw new ObjectFactoryException(
                    "E2061-05: failed to create [" + type.FullName + "], not registered as a factory, are you missing an [ObjectFactory] attribute?");
            }
            return (result);
        }
    }
}
