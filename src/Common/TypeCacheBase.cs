using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Common.CodeGeneration;

namespace Common
{
    /// <summary>
    /// Represents a string cache of <c>Type</c> names using a <see cref="StringTrieTable"/>.
    /// </summary>
    public abstract class TypeCacheBase
    {
        private readonly Lazy<StringTrieTableReader> _table;

        protected StringTrieTableReader Table { get { return _table.Value; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="TypeCacheBase"/> class.
        /// </summary >
        public TypeCacheBase()
        {
            // ValidateTable runs on first use of Table, not here, so the derived class has
            // finished its own constructor by then; it runs at most once.
            _table = new Lazy<StringTrieTableReader>(ValidateTable);
        } // constructor

        public abstract IEnumerable<Type> LookupSuffix(string suffix);

        public abstract void RegisterFactories();

        protected abstract StringTrieTableReader ValidateTable();

        protected void Warning(string message)
        {
            Log.CreateWarning().WithHeader(message).WithStackTrace().Submit();
        } // method Warning

        /// <summary>
        /// Reads all the <c>Type</c>s from the <see cref="TypeCacheBase"/>.
        /// </summary>
        ///
        /// <returns>
        /// Returns all the <c>Type</c>s from the <see cref="TypeCacheBase"/>.
        /// </returns>
        ///
        public IEnumerable<Type> ReadAll()
        {
            // Enumerated lazily: the table is read and assemblies loaded only as the caller
            // iterates.
            foreach (var typeref in Table.ReadAll())
            {
                var type = GetType(typeref);
                if (null != type)
                {
                    yield return type;
                } // if ...
                else
                {
                    // A type missing from its assembly is logged and skipped; a missing assembly
                    // throws from Assembly.Load instead.
                    Warning("W3351-01: type reference " + typeref.SQLIDQuote() + " was not resolved.");
                } // if ...
            } // foreach ...
        } // method ReadAll

        /// <summary>
        /// Obtains a <c>Type</c> given a <c>Type</c> reference.
        /// </summary>
        ///
        /// <param name="typeref">
        /// Unique string that identifies <c>Type</c>.
        /// </param>
        ///
        /// <returns>
        /// Returns the <c>Type</c> with the given assembly-qualified <paramref name="typeref"/>.
        /// </returns>
        ///
        public static Type GetType(string typeref)
        {
            var args = typeref
                .Split(new char[] { ',' }, 2)
                .Select(s => s.Trim())
                .ToArray();

            return GetType(args.First(), args.Skip(1).First());
        } // method GetType

        /// <summary>
        /// Obtains a <c>Type</c> given a full name and an assembly name.
        /// </summary>
        ///
        /// <param name="fullname">
        /// Full name of the <c>Type</c>.  The name must include the namespace.
        /// </param>
        ///
        /// <param name="assemblyname">
        /// Assembly name of the <c>Type</c>.
        /// </param>
        ///
        /// <returns>
        /// Returns the <c>Type</c> with the given <paramref name="fullname"/> from the assembly.
        /// </returns>
        ///
        public static Type GetType(string fullname, string assemblyname)
        {
            var assembly = Assembly.Load(assemblyname);
            // Returns null, not an exception, when the assembly has no type of that name.
            return assembly.GetType(fullname);
        } // method GetType

        protected IEnumerable<Type> Lookup(string suffix)
        {
            // Unlike ReadAll, unresolved references are skipped without a warning.
            foreach (var typeref in Table.Lookup(suffix))
            {
                var type = GetType(typeref);
                if (null != type)
                {
                    yield return type;
                } // if ...
            } // foreach ...
        } // method Lookup
    } // class TypeCacheBase
} // namespace Common
