/*
 * Builds a registry that maps interfaces marked with ObjectFactoryAttribute to the concrete
 * classes that implement them, using reflection over loaded assemblies. LoadAssembly queues each
 * new assembly that is not a framework assembly and records its marked interfaces at once. Install
 * later drains that queue, matches every queued assembly's classes against the interfaces known at
 * that moment, then elects each interface not yet elected. All collections are static state
 * guarded by one lock. Interfaces must be analyzed before the assemblies holding their
 * implementations are installed, and classes found after an election are left out with a warning.
 */
#define _MICROSOFT_
using Common.Implementation;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
#pragma warning disable

namespace Common
{
    public static class ObjectFactorySetup
    {

        /// <summary>
        /// Lock guarding _assemblies, _pending and _interfaces; every read and write of them
        /// happens inside it.
        /// </summary>
        private static object _lockobj = new object();
        /// <summary>
        /// Assemblies already accepted; Add returning false is what makes a repeated LoadAssembly
        /// call do nothing.
        /// </summary>
        private static HashSet<System.Reflection.Assembly> _assemblies = new HashSet<System.Reflection.Assembly>();
        private static Dictionary<Type, ObjectFactoryInterface> _interfaces = new Dictionary<Type, ObjectFactoryInterface>();
        // filenames only
        private static HashSet<String> _filesloaded = new HashSet<string>();
        // assemblies pending to be elected
        private static Queue<System.Reflection.Assembly> _pending = new Queue<System.Reflection.Assembly>();
        // toggle verbose mode
        public static bool Verbose = false;

        /// <summary>
        /// Being Conditional on DEBUG, calls are dropped from builds without that symbol; even then
        /// it logs only when this class's Verbose is set, while other logging here checks
        /// ObjectFactory.Verbose.
        /// </summary>
        [Conditional("DEBUG")]
        static void Trace(string message)
        {
            if (Verbose) Log.Debug("OFS: {0}", message);
        }

        public static void LoadAssemblies( Func<String, bool> filter = null )
        {
            // make sure we force load all defined assemblies.
            PartialTypeResolver.Populate( true );
        }

        public static void LoadAssembly( System.Reflection.Assembly a )
        {
            bool updated = false;

            var name = a.GetName().Name;
            lock ( _lockobj )
            {
                // Names beginning with "Microsoft." or "System." are skipped: "System.Xml" is
                // dropped while "Common" passes.
                if ( IsAssemblyNameIncluded(name) )
                {
                    // Add and Enqueue happen under one lock, so an assembly is queued at most
                    // once, however often or from however many threads it is loaded.
                    if ( updated = _assemblies.Add( a ) )
                    {
                        _pending.Enqueue( a );
                    }
                }
            }

            if ( updated == true )
            {
                // If GetTypes throws here, the failure is only logged and the assembly stays
                // queued, so Install meets it again and handles its own GetTypes failure.
                try
                {
                    // Analysis writes _interfaces while holding the lock, as Install reads it.
                    lock ( _lockobj ) Analyze( a.GetTypes() );
                }
                catch ( Exception x )

                {
                    Log.Create(LogSeverity.none)
                        .WithSeverity(ObjectFactory.Verbose ? LogSeverity.warning : LogSeverity.debug)
                        .WithHeader("W2095-04: assembly {0} analysis failed:\n{1}", name.Quote(), x.ToSummaryString())
                        .Submit();
                }
            }
        }

        static bool IsAssemblyNameIncluded( String name )
        {
            // The prefix includes the dot, so a name exactly "System" or "mscorlib" is still
            // included.
            return !( name.StartsWith( "Microsoft." ) || name.StartsWith( "System." ) );
        }

        public static void LoadOwnAssembly()
        {
            LoadAssembly( typeof( ObjectFactorySetup ).Assembly );
        }

        public static void Install()
        {
            lock ( _lockobj )
            {
                while ( _pending.Any() == true )
                {
                    // collect
                    var a = _pending.Dequeue();
                    var name = a.GetName().Name;

                    if ( ObjectFactory.Verbose == true )
                    {
                        Log.Pimp("M2072-21: object factory setup assembly {0} ...", name.Quote());
                    }

                    Type[] types;

                    try
                    {
                        types = a.GetTypes();
                    }
                    catch ( System.Reflection.ReflectionTypeLoadException x )
                    {
                        if ( ObjectFactory.ShowAssemblyLoadingErrors == true )
                        {
                            ObjectFactory.Warning("W2067-09: failed to load types from {0}\n{1}", name.Quote(), x.ToSummaryString());
                        }
                        // A failed assembly is skipped, not requeued; it stays in _assemblies, so
                        // loading it again won't retry it.
                        continue;
                    }
                    catch ( Exception x )
                    {
                        if ( ObjectFactory.ShowAssemblyLoadingErrors == true )
                        {
                            Log.Warning("W2067-09: failed to load types from {0} [{1}]:\n{2}", a.GetName().Name, x.GetType().Name, x.ToSummaryString());
                        }
                        continue;
                    }

                    // search interfaces
                    MapImplementations( types: types );

                }
                // Election runs once, after every queued assembly has been mapped, so
                // implementations spread over several pending assemblies all reach an interface
                // before it is elected.
                RegisterFactories();
            }
        }

        private static void RegisterFactories()
        {
            foreach ( var providers in _interfaces.Values.Where( e => e.IsElected == false ) )
            {
                providers.Elect();
            }
        }

        private static Boolean Analyze( IEnumerable<Type> types )
        {
            int newinterfaces = 0;

            foreach ( var inter in types.Where( t => t.IsInterface ) )
            {
                // scan for interfaces

                if ( inter.GetCustomAttributesData().Any( a => a.AttributeType.Name == nameof(ObjectFactoryAttribute) ) == true )
                {
                    // interfaces with not such annotation are not candidates.
                    ObjectFactoryInterface o;
                    if ( _interfaces.TryGetValue( inter, out o ) == false )
                    {
                        o = new ObjectFactoryInterface( inter );
                        _interfaces[ inter ] = o;
                        newinterfaces++;
                    }
                }
            }

            return newinterfaces > 0;
        }

        private static void MapImplementations( IEnumerable<Type> types )
        {
            ObjectFactoryInterface o;

            // Only instantiable classes qualify: abstract types, interfaces and value types are
            // filtered out, as are privately nested classes.
            foreach ( var t in types.Where( t => t.IsAbstract == false && t.IsClass != false && t.IsNestedPrivate == false ) )
            {
                // GetInterfaces includes inherited interfaces, so a class counts for each marked
                // interface it reaches directly or through a base type, and may be added to
                // several records.
                foreach ( var i in t.GetInterfaces() )
                {
                    if ( _interfaces.TryGetValue( i, out o ) == true )
                    {
                        if ( o.IsElected == false )
                        {
                            o.Add( t );
                        }
                        else
                        {
                            ObjectFactory.Warning("W2072-22: interface [{0}] was already elected, ignoring [{1}].", o.Interface.FullName, t.FullName);
                        }
                    }
                }
            }
        }
    }
}
