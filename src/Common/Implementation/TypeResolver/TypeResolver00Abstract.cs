/*
 * Lays the groundwork of the type resolver with marker classes for its states and events, a few
 * events that carry data or a result back to whoever queued them, and logging switches. It also
 * holds the names used for the generated type cache and abstract hooks for analysing assemblies,
 * preloading, searching and reporting. States and events are told apart by their runtime class,
 * and their ToString gives that class name for log lines. Subclasses supply the state storage, the
 * counts and the resolution steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace Common.Implementation.TypeResolver
{
    /// <summary>
    /// The calls are events that do not push the class instance through the operation.
    /// Instead, the resolver executes steps based on events.
    /// </summary>
    internal abstract class TypeResolver00Abstract
    {
        /// <summary>
        /// Carries no data; code compares states with type tests such as State is Ready, so a new
        /// state needs only a new subclass.
        /// </summary>
        protected abstract class ResolverState
        {
            public override string ToString() => GetType().Name;
        }

        protected class Initial : ResolverState { }

        protected class Analyzing : ResolverState { }

        protected class Loading : ResolverState { }

        protected class Applying : ResolverState { }

        protected class Ready : ResolverState { }

        protected abstract class ResolverEvent
        {
            public override string ToString() => GetType().Name;
        }

        /// <summary>
        /// Waitable events let the code that queued them wait until a handler calls Complete, as
        /// the populate handler does once the resolver is ready.
        /// </summary>
        protected abstract class ResolverWaitableEvent : WaitableEvent
        {
            public override string ToString() => GetType().Name;
        }

        protected class AnalyzeEvent : ResolverEvent { }

        protected class LoadStartEvent : ResolverEvent { }

        protected class LoadCompleteEvent : ResolverEvent { }

        protected class PopulateEvent : ResolverWaitableEvent { }

        protected class ApplyCompleteEvent : ResolverEvent { }

        protected class AssemblyLoadedEvent : ResolverEvent
        {
            public readonly Assembly Assembly;

            public AssemblyLoadedEvent(Assembly assembly) => Assembly = assembly;

            public override string ToString() => base.ToString() + $"({this.Assembly.GetName().Name})";
        }

        /// <summary>
        /// Suffix and Types are fixed at construction, while Result is a writable field that stays
        /// null until a handler sets it.
        /// </summary>
        protected class TryResolveEvent : ResolverWaitableEvent
        {
            public readonly string Suffix;
            public readonly IEnumerable<Type> Types;
            public Type Result;

            public TryResolveEvent(string suffix, IEnumerable<Type> types)
            {
                this.Suffix = suffix;
                this.Types = types;
            }
        }

        protected class AllTypesEvent : ResolverWaitableEvent
        {
            public IEnumerable<Type> Result;
        }

        /// <summary>
        /// True whenever the subclass returns a type cache object.
        /// </summary>
        public bool IsTypeCacheInUse => null != TypeCache;

        public bool ShowState = false;

        /// <summary>
        /// Resolver errors and per-event logging follow this one global switch from
        /// PartialTypeResolver; ShowState is a separate per-instance switch.
        /// </summary>
        public bool Verbose => PartialTypeResolver.Verbose;

        public bool ShowResolverErrors => this.Verbose;

        public bool ShowEvents => this.Verbose;

        public bool ShowCodeGeneration => false;

        public bool ShowAssemblyLoadingErrors = true;

        public virtual bool EnableGeneratedCode => true;

        public virtual bool EnableCodeGeneration => true;

        protected abstract int NumberOfFactoryInterfaces { get; }

        protected abstract int NumberOfTypes { get; }

        protected abstract ResolverState State { get; }

        public abstract IEnumerable<Assembly> AssembliesAnalyzed { get; }

        protected abstract string PreloadFilePath { get; }

        protected abstract bool PreloadWasSuccessful { get; }

        protected abstract TypeCacheBase TypeCache { get; }

        public const string TypeCacheFileName = "type-cache-2397.tmp";
        public const string TypeCacheAssemblyName = "generated.typecache";
        public const string TypeCacheClassName = "__TypeCache3344";
        public const string TypeCacheNamespace = "Common.Generated";
        /// <summary>
        /// Composes to Common.Generated.__TypeCache3344, the full name of the generated cache
        /// class.
        /// </summary>
        public const string TypeCacheClassFullName = TypeCacheNamespace + "." + TypeCacheClassName;

        
        public const string TableFile = "__ptrcache.table";

        public delegate IEnumerable<Type> CacheLookupMethod(string suffix);
        public delegate void RegisterFactoriesMethod();

        protected abstract void ProcessAssembly(Assembly assembly);

        protected abstract void TryPreloadScript();

        protected abstract bool TrySearchTree(TryResolveEvent e);

        protected abstract void GeneratePreloadScript();

        protected abstract void ReportNotFound(string searchargument);

        protected abstract void ProcessTryResolve(TryResolveEvent e);

        public override string ToString() => "TypeResolver";

        /// <summary>
        /// Conditional(DEBUG) removes calls to this overload, together with the evaluation of their
        /// arguments, from builds without DEBUG; its body is empty in any build.
        /// </summary>
        [Conditional("DEBUG")]
        protected void Trace(string message, params object[] data)
        {
        }

        /// <summary>
        /// In DEBUG builds this logs only when condition holds, prefixing the message with this
        /// resolver's ToString padded to 30 characters.
        /// </summary>
        [Conditional("DEBUG")]
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        protected void Warning(string message, params object[] data)
        {
            Warning(true, message, data);
        }

        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateWarning().WithHeader(message).WithData(data).Submit();
            }
        }

        /// <summary>
        /// Hook with no default behaviour, for subclasses that react to a newly inserted type
        /// entry.
        /// </summary>
        protected virtual void OnTypeInserted(TypeEntry entry) { }

        protected abstract class TypeEntry
        {
            public abstract bool IsInterface { get; }

            public abstract bool IsAbstract { get; }

            public abstract bool IsClass { get; }

            public abstract IEnumerable<string> NameParts { get; }

            public abstract Type RuntimeType { get; }

            public abstract string AssemblyQualifiedName { get; }
        }
    }
}
