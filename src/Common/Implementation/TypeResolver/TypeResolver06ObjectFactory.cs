/*
 * Collects object-factory interfaces, meaning interfaces that carry an attribute named
 * ObjectFactoryAttribute, as types are inserted, and records each concrete class implementing one
 * as a candidate. Interfaces are queued when first seen. When a loaded resolver enters Applying,
 * RegisterFactories elects every queued interface and ApplyCompleteEvent is queued directly; after
 * election, new implementers are only warned about.
 */
using System;
using System.Collections.Generic;
using System.Linq;


// Responsibility: object factory for types, factory interfaces etc.
namespace Common.Implementation.TypeResolver
{
    #region Code Generation Interface

    internal abstract class TypeResolver06ObjectFactory : TypeResolver05Request
    {
        protected override int NumberOfFactoryInterfaces => _numberoffactoryinterfaces;
        protected IReadOnlyDictionary<Type, ObjectFactoryInterface> FactoryInterfaces => _interfaces;

        /// <summary>
        /// Holds one entry per interface; _pendinginterfaces keeps the ones not yet elected, in the
        /// order they were found.
        /// </summary>
        Dictionary<Type, ObjectFactoryInterface> _interfaces;
        Queue<ObjectFactoryInterface> _pendinginterfaces;

        /// <summary>
        /// Caches the attribute check for each interface, true or false, so attribute data is read
        /// once per type.
        /// </summary>
        Dictionary<Type, bool> _factoryinterfaces;
        int _numberoffactoryinterfaces;

        public TypeResolver06ObjectFactory()
        {
            _interfaces = new();
            _pendinginterfaces = new();
            _factoryinterfaces = new();
        }

        protected override void OnStateChanged(ResolverState sold, ResolverState snew)
        {
            base.OnStateChanged(sold, snew);

            if (WasLoaded && snew is Applying)
            {
                RegisterFactories();

                // Shortcut to apply-complete.  Required, since FetchAssemblies won't run...
                QueueEvent(new ApplyCompleteEvent());
            }
        }

        protected override void OnTypeInserted(TypeEntry entry)
        {
            base.OnTypeInserted(entry);

            Type type;
            // RuntimeType, which may load a deferred type, is read only for entries flagged as
            // interfaces, or below for concrete classes.
            if (entry.IsInterface && IsFactoryInterface(type = entry.RuntimeType))
            {
                RegisterFactoryInterface(type);
            }
            else if (entry.IsClass && !entry.IsAbstract)
            {
                type = entry.RuntimeType;
                if (null != type)
                {
                    foreach (var i in type.GetInterfaces())
                    {
                        if (IsFactoryInterface(i))
                        {
                            var f = RegisterFactoryInterface(i);
                            // An elected interface no longer takes candidates, so a late
                            // implementer is only logged.
                            if(f.IsElected == false)
                            {
                                f.Add(type);
                            }
                            else
                            {
                                Warning($"W2072-22: interface [{f.Interface.FullName}] was already elected, ignoring [{type.FullName}].");
                            }
                        }
                    }
                }
                else
                {
                    // A null RuntimeType arises when a deferred entry's type cannot be found in
                    // its assembly.
                    Log.Warning("W2398-18: PTR entry failed to construct [{1}].", entry, string.Join(".", entry.NameParts));
                }
            }
        }

        private bool IsFactoryInterface(Type type)
        {
            bool r = false;
            // Null and non-interface types return false without being cached. The attribute is
            // matched by name only, in any namespace.
            if (type?.IsInterface == true && _factoryinterfaces.TryGetValue(type, out r) == false)
            {
                r = type.GetCustomAttributesData().Any(a => a.AttributeType.Name == nameof(ObjectFactoryAttribute));
                _factoryinterfaces.Add(type, r);
            }
            return r;
        }

        private ObjectFactoryInterface RegisterFactoryInterface(Type type)
        {
            if (_interfaces.TryGetValue(type, out var e) == false)
            {
                e = new ObjectFactoryInterface(type);
                _interfaces.Add(type, e);
                ++_numberoffactoryinterfaces;
                _pendinginterfaces.Enqueue(e);
            }
            return e;
        }

        /// <summary>
        /// Each interface is dequeued, so Elect runs once per registered interface.
        /// </summary>
        private void RegisterFactories()
        {
            while (_pendinginterfaces.Any())
            {
                _pendinginterfaces.Dequeue().Elect();
            }
        }
    }
    #endregion
}
