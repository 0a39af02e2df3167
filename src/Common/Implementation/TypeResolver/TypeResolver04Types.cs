/*
 * Keeps a tree of known types keyed by their name parts in reverse order (simple name first, then
 * the namespaces) and answers suffix lookups against it. The tree is filled either from an XML
 * preload file of assembly-qualified names or by reflecting over assemblies. Preloaded entries
 * only load their Type when RuntimeType is read, while reflected entries hold the Type directly.
 * Both kinds go through InsertType, which counts them and calls OnTypeInserted.
 * GeneratePreloadScript writes the tree in the same format that TryPreloadScript reads, and
 * AllTypesEvent requests are answered from the compiled type cache when one is installed,
 * otherwise from the tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace Common.Implementation.TypeResolver
{
    // Responsibility: type resolving, insertion and caching.
    internal abstract class TypeResolver04Types : TypeResolver03CacheAnalysis
    {
        private readonly Lazy<string> _preloadpath;

        protected readonly Tree<TypeEntry> Tree = new();

        public TypeResolver04Types()
        {
            _preloadpath = new(DeterminePreloadFilePath);
            this.AddHandler<AllTypesEvent>(ProcessAllTypes);
        }

        #region Common Type Resolver

        /// <summary>
        /// Computed once through _preloadpath: the type cache file name, placed in the directory of
        /// the assembly that declares the concrete resolver class.
        /// </summary>
        private string DeterminePreloadFilePath()
        {
            return Path.Combine(
                Path.GetDirectoryName(GetType().Assembly.Location),
                TypeCacheFileName);
        }

        private void ProcessAllTypes(AllTypesEvent e)
        {
            // Without an installed cache, every tree node holding a TypeEntry contributes its
            // RuntimeType, with nulls skipped. For deferred entries this loads every type at this
            // point.
            if(!TryReadAll(e))
            {
                e.Result = Tree.AllNodes()
                        .Select(u => u.Value)
                        .OfType<TypeEntry>()
                        .Select(u=>u.RuntimeType)
                        .Where(u=>null != u)
                        .ToArray();
            }

            // Completing the event releases a caller blocked on it, such as GetAllTypes.
            e.Complete();
        }

        #endregion
        #region Populate types

        #region During Loading

        int _numberoftypes;

        protected override int NumberOfTypes => _numberoftypes;

        // Add a type for by-name resolveral.
        //
        // Sample: add compiled type with FQ-name -
        //   Windows.UI.Xaml.Controls.ComboBox;
        // for argument
        //   ComboBox,
        //
        private void InsertType(Type type)
        {
            ReportAssemblyAnalyzed(type.Assembly);
            InsertType(new StaticTypeEntry(type));
        }

        private void InsertType(TypeEntry entry)
        {
            // Example: the parts Windows, UI, Xaml, Controls, ComboBox are stored under the path
            // ComboBox, Controls, Xaml, UI, Windows, so a suffix such as "Controls.ComboBox"
            // matches the leading steps of that path.
            var naming = entry.NameParts.Reverse().ToList();
            Tree.Set(naming, entry);
            // The count grows once per call, feeding NumberOfTypes.
            ++_numberoftypes;
            OnTypeInserted(entry);
        }

        /// <summary>
        /// Flags read from the preload file, so that an entry can report its kind without loading
        /// the type.
        /// </summary>
        private class DeferredTypeInfo
        {
            public bool IsInterface;
            public bool IsAbstract;
            public bool IsClass;
            public string AssemblyQualifiedName;
        }

        private class StaticTypeEntry : TypeEntry
        {
            readonly Type _type;
            public StaticTypeEntry(Type type)
            {
                _type = type;
            }
            public override Type RuntimeType => _type;

            public override IEnumerable<string> NameParts => TypeExtensions.GetTypeNameElements(_type);

            public override string AssemblyQualifiedName => _type.AssemblyQualifiedName;
            public override bool IsInterface => _type.IsInterface;
            public override bool IsAbstract => _type.IsAbstract;
            public override bool IsClass => _type.IsClass;
        }

        /// <summary>
        /// Created from a preload line. Assembly.GetType returns null when the name is not found,
        /// so RuntimeType can be null for such an entry.
        /// </summary>
        private class DeferredTypeEntry : TypeEntry
        {
            readonly Assembly _assembly;
            readonly string _fullname;
            readonly DeferredTypeInfo _info;
            readonly string[] _nameparts;
            readonly Lazy<Type> _lazytype;

            public override IEnumerable<string> NameParts => _nameparts;

            public override Type RuntimeType => _lazytype.Value;
            public override string AssemblyQualifiedName => _info.AssemblyQualifiedName;
            public override bool IsInterface => _info.IsInterface;
            public override bool IsAbstract => _info.IsAbstract;
            public override bool IsClass => _info.IsClass;

            public DeferredTypeEntry(string fullname, Assembly assembly, DeferredTypeInfo info)
            {
                _info = info;
                _assembly = assembly;
                _fullname = fullname;
                // The name is split only on '.', so a nested '+' or generic '`' suffix stays
                // inside the last part.
                _nameparts = fullname.Split('.');

                _lazytype = new(LoadType);
            }

            Type LoadType()
            {
                return _assembly.GetType(_fullname);
            }
        }

        int _preloaderrors;
        bool _preloadattempted;

        protected override string PreloadFilePath => _preloadpath.Value;

        /// <summary>
        /// True once TryPreloadScript has run and no individual type failed in TryPreloadType; a
        /// missing file counts no errors.
        /// </summary>
        protected override bool PreloadWasSuccessful => _preloadattempted && _preloaderrors == 0;

        protected override void TryPreloadScript()
        {
            // Read type cache file
            try
            {
                var count = 0;
                using var reader = XmlReader.Create(PreloadFilePath);
                reader.MoveToContent();
                // A root element with any other name makes ReadStartElement throw, and the general
                // catch below logs that as a preload failure.
                reader.ReadStartElement("type-resolver-map");

                // Iterate type elements of form
                //   <type IsInterface="0|1" IsAbstract="0|1" IsClass="0|1">
                //       [assembly qualified type name]
                //   </type>
                reader.MoveToContent();
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element
                        && reader.LocalName == "type")
                    {
                        // The attributes are read before ReadElementContentAsString, because that
                        // call moves the reader past the element and its attributes.
                        var info = new DeferredTypeInfo
                        {
                            IsInterface = this.ReadBooleanAttribute(reader, "IsInterface"),
                            IsAbstract =  this.ReadBooleanAttribute(reader, "IsAbstract"),
                            IsClass= this.ReadBooleanAttribute(reader, "IsClass"),
                            AssemblyQualifiedName = reader.ReadElementContentAsString()
                        };

                        // ASSUMED: full, assembly qualified name of form "Namespace.Type, AssemblyName, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null"
                        if(TryPreloadType(info))
                        {
                            ++count;
                        }
                    }
                }

                if (Verbose) Log.Debug("M2397-09: PTR preload found {0} types.", count);
            }
            catch (FileNotFoundException)
            {
                Log.Forward("W2409-01: PTR type-cache file was not present.");
            }
            catch (Exception exc)
            {
                Log.Warning("W2397-06: PTR preload failed:\n{0}", exc.ToSummaryString());
            }

            // This is set on every path, including both catches, so the attempt is recorded even
            // when reading failed.
            this._preloadattempted = true;
        }

        protected override void GeneratePreloadScript()
        {
            try
            {
                // FileMode.Create truncates any existing preload file.
                using var stream = File.Open(PreloadFilePath, FileMode.Create);
                using var writer = XmlWriter.Create(stream, new()
                {
                    Indent = true
                });

                writer.WriteStartElement("type-resolver-map");

                foreach (var type in Tree.AllResults(null))
                {
                    // Each result that holds a value becomes one type element with 0/1 flags and
                    // the assembly-qualified name as its text, which is the shape TryPreloadScript
                    // parses.
                    if (type.Value != null) // Tree node
                    {
                        writer.WriteStartElement("type");
                        WriteBooleanAttribute(writer, "IsInterface", type.Value.IsInterface);
                        WriteBooleanAttribute(writer, "IsAbstract", type.Value.IsAbstract);
                        WriteBooleanAttribute(writer, "IsClass", type.Value.IsClass);
                        writer.WriteString(type.Value.AssemblyQualifiedName);
                        writer.WriteEndElement();
                    }
                }
                    
                Log.Debug("M2397-05: PTR preload file {0} was generated.", PreloadFilePath.Quote(QuoteFormat.SingleQuoteEscapeDuplicate));
            }
            catch (Exception exc)
            {
                Warning("W2514-07: PTR preload file generation error:\n" + exc.ToSummaryString());
            }
        }

        /// <summary>
        /// A missing or non-numeric attribute reads as false; any nonzero integer reads as true.
        /// </summary>
        bool ReadBooleanAttribute(XmlReader reader, string name) =>
          int.TryParse(reader.GetAttribute(name), out var b) && b != 0;

        void WriteBooleanAttribute(XmlWriter writer, string name, bool value) =>
            writer.WriteAttributeString(name, value ? "1" : "0");

        bool TryPreloadType(DeferredTypeInfo info)
        {
            bool r = false;
            try
            {
                var pair = info.AssemblyQualifiedName
                    .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(e => e.Trim())
                    .ToArray();

                // ASSUMED form: [type-name], [assembly-name], [version etc]
                var assembly = Assembly.Load(pair[1]);

                InsertType(new DeferredTypeEntry(pair[0], assembly, info));
                ReportAssemblyPreloaded(assembly);
                r = true;
            }
            catch (Exception exc)
            {
                Warning($"M2397-07: PTR failed to preload {info.AssemblyQualifiedName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}:\n{exc.ToSummaryString()}");
                ++_preloaderrors;
            }
            return r;
        }
        #endregion
        #endregion
        #region After Loading

        /// <summary>
        /// Accepts top-level classes, interfaces and enums whose full name does not start with
        /// "System." and whose simple name passes identifier validation.
        /// </summary>
        private bool IsSearchableType(Type t)
        {
            if ((t.IsClass == true || t.IsInterface == true || t.IsEnum == true)
                && t.DeclaringType == null // Not a sub-class declaration
                && !t.FullName.StartsWith("System.")) // Skip system types
            {
                return NameValidation.ValidateIdentifier(t.Name);
            }

            return false;
        }

        protected sealed override void ProcessAssembly(Assembly a)
        {
            // Dynamic assemblies and assemblies rejected by the filter are skipped. If GetTypes
            // throws, the assembly adds nothing; if an insert throws partway, the types already
            // inserted stay.
            if (a.IsDynamic)
                return;
            if (!ResolverAssemblyFilter(a))
                return;

            try
            {
                // Insert all runtime-types defined in this assembly.
                foreach (var type in a.GetTypes().Where(IsSearchableType))
                {
                    InsertType(type);
                }
            }
            catch (ReflectionTypeLoadException)
            {
            }
            catch (Exception)
            {
            }
        }

        #endregion
        #region Request Resolved Types

        protected override bool TrySearchTree(TryResolveEvent e)
        {
            var r = false;

            var suffix = e.Suffix
                ?? throw new ArgumentNullException();

            // An optional filter; when present, only types in this set count as matches.
            var types = e.Types == null
                ? null
                : new HashSet<Type>(e.Types);

            // Expected: type-arguments without VS-generated parameters and namespace-names in front of name.
            // Example input: "VTable" or "VTable,"
            suffix = suffix
                .Split(',', 2, StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault()
                ?? throw new ArgumentException("E2332-08: type-resolver suffix missing.");

            // ASSUME that FQ type names were provided via registration.
            // Convert FQ type suffix name into reverse list of strings. 
            var rpath = suffix.Split('.').Reverse().ToList();

            // Example: the suffix "Controls.ComboBox," is trimmed to "Controls.ComboBox", giving
            // rpath [ComboBox, Controls], and each tree result found under that path is tested.
            Type? match = null;

            // A second accepted type throws instead of picking one. Reading RuntimeType here loads
            // deferred types.
            foreach (var treeresult in Tree.AllResults(rpath))
            {
                if (treeresult.Value != null)
                {
                    Type type = treeresult.Value.RuntimeType;
                    if (types == null || types.Contains(type))
                    {
                        if (match == null)
                        {
                            match = type;
                        } else
                        {
                            throw new InvalidOperationException($"E2270-10: type resolver found multiple matches for suffix {suffix.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}.");
                        }
                    }
                }
            }

            // MARK2301-07: In case of conditonal search and no hits, try unconditional search.
            if (match is null && types is not null)
            {
                // Fallback for a filtered search with no tree hit: take the first filter type
                // whose simple Name equals the last suffix part, for example "ComboBox".
                match = rpath.First() is var name
                    ? (from t in types where t.Name == name select t).FirstOrDefault()
                    : null;
            }

            // With no match, the result is null and the method returns false.
            e.Result = match;
            return match != null;
        }
        #endregion
    }
}
