/*
 * Maps types to serialization identifiers and back: numeric tags, GUIDs, full names and short
 * names. Without modify, the constructor registers each type from its identifier attributes and
 * then freezes. With modify, only AddTypeIdentifier fills the numeric maps until Freeze, and the
 * name and GUID maps stay empty. Static factories cache instances under a key derived from the
 * type set, so repeated requests share one collection. TryGetTypeByString resolves text in a fixed
 * order: "#n", then full name, short name, GUID and plain number.
 */
namespace Common;

using Common.Exceptions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

public class SerializationTypeCollection : TypeCollection
{
    public string Realm { get; }
    protected ITypeSet? TypeSet { get; }
    public string? TypeSetIdentifier { get; }

    /// <summary>
    /// Number-to-type map; _idrmap holds the reverse direction.
    /// </summary>
    private readonly Dictionary<int, Type> _syntaxmap = [];
    private readonly Dictionary<Type, int> _idrmap = [];
    private readonly Dictionary<Guid, Type> _guidmap = [];
    private readonly Dictionary<string, Type?> _fullnames = [];
    /// <summary>
    /// Short names shared by several types hold null.
    /// </summary>
    private readonly Dictionary<string, Type?> _shortnames = [];

    private readonly Dictionary<Type, string> _typeprimaryname = [];
    private readonly Dictionary<Type, List<string>> _typenamelist = [];

    [Conditional("VERBOSE")]
    static protected void Trace(string message) => Log.Debug("[{0,-30}] {1}", typeof(SerializationTypeCollection).Name, message);

    public SerializationTypeCollection(IEnumerable<Type> types, bool modify = false, ITypeSet? typeset = null, string? realm = null) : base(types)
    {
        Realm = realm;
        TypeSet = typeset;
        TypeSetIdentifier = typeset?.GetType()?.Name;

        // The assignment both stores the flag and selects the branch.
        if (_modify = modify)
        {
            _state = State.modifing;
        }
        else
        {
            foreach (var t in Types)
            {
                // Registration goes through AddTypeIdentifier, which throws once frozen, so the
                // state may only be set to frozen after this loop.
                AddTypeFromAttributes(t);
            }
            _state = State.frozen;
        }
    }

    public SerializationTypeCollection(ITypeSet typeset, string? realm = null)
    : this(typeset.GetTypes(), false, typeset, realm)
    {
    }

    public override string ToString() => GetType().Name + (TypeSet == null ? "" : "(" + TypeSet.GetType().Name + ")");

    #region Factory operations
    public static SerializationTypeCollection MakeTypeCollection(IEnumerable<Type> types)
    {
        // A collection passed in is returned as it is instead of being wrapped again.
        if (types is SerializationTypeCollection t)
        {
            return t;
        }

        // The key hashes the sorted full names, so the same types in any order share one cached
        // collection.
        var id = ComputeTypeSetIdentifier(types);
        if (!TryGetFromCache(id, out var stc))
        {
            stc = new(types);
            AddToCache(id, stc);
        }
        return stc;
    }
    
    static private string ComputeTypeSetIdentifier(IEnumerable<Type> types) => (types
        .Select(t => t.FullName)
        .OrderBy(t => t)
        .ToSeparatorList(",")!
        .ToSHA256()
        .ToBase32())!;

    public static SerializationTypeCollection MakeTypeCollection(ITypeSet typeset, string? realm = null)
    { 
        // The key is a constant prefix, the realm after a colon when one is given, then the
        // type-set class's full name.
        var id = "quasadex:typeset:" + (realm != null ? ":" + realm : null) + typeset.GetType().FullName;

        if (!TryGetFromCache(id, out var stc))
        {
            stc = new(typeset.GetTypes(), false, typeset, realm);
            AddToCache(id, stc);
        }
        return stc;
    }

    static private Dictionary<string, SerializationTypeCollection> _cache = [];

    static private void AddToCache(string typesetid, SerializationTypeCollection result)
    {
        lock (_cache)
        {
            // Only the first collection stored under a key is kept; a later add for the same key
            // is ignored.
            if (!_cache.ContainsKey(typesetid))
            {
                _cache.Add(typesetid, result);
            }
        }
    }

    static private bool TryGetFromCache(string typesetid, out SerializationTypeCollection result)
    {
        lock (_cache)
        {
            return _cache.TryGetValue(typesetid, out result!);
        }
    }

    public static SerializationTypeCollection LoadTypeSet<T>() => LoadTypeSet(typeof(T));

    public static SerializationTypeCollection LoadTypeSet(Type typeoftypeset)
    {
        // Creates the type set through its parameterless constructor; a type that is not an
        // ITypeSet throws.
        return (typeof(ITypeSet).IsAssignableFrom(typeoftypeset)) ? (MakeTypeCollection((ITypeSet)(Activator.CreateInstance(typeoftypeset)!))) :
            throw new ArgumentException("E2474-24: CR serialization argument [" + typeoftypeset + "] is not a type-set.")
            ;
    }

    public static SerializationTypeCollection LoadTypeSet(string typesetidentifier)
    {
        return (PartialTypeResolver.TryResolve(typesetidentifier, null, out var t) && typeof(ITypeSet).IsAssignableFrom(t)) ?
            LoadTypeSet(t) :
            throw new ArgumentException("E2474-20: CR serializer dynamic type-set identifier " + typesetidentifier.Quote() + " was not resolved.");
    }

    #endregion

    private bool _modify;
    
    private State _state;
    private enum State { loading, modifing, frozen }

    private bool EnableJsonNames;

    public bool TryGetTypeByString(string argument, out Type result)
    {
        if (argument.StartsWith("#"))
        {
            // "#" forms throw instead of returning false when the number is malformed or unknown.
            _ = (int.TryParse(argument[1..], out var intid) ? 0 : throw new SerializationTypeCollectionException("E2654-16: STC [" + this + "] expected numeric type identifier."));
            _ = (_syntaxmap.TryGetValue(intid, out result!) ? 0 : throw new SerializationTypeCollectionException("E2754-15: STC [" + this + "] type #" + intid + " was not supported."));
            return true;
        }
        // Enum.GetValues yields the states in value order. "42" therefore misses the full-name,
        // short-name and GUID lookups before being parsed as number 42.
        foreach (var state in ((TryState[])Enum.GetValues(typeof(TryState))))
        {
            if ((TryState.fullname == state) && (_fullnames.TryGetValue(argument, out result!)))
            {
                return true;
            }
            // An ambiguous short name is stored as null and is passed over to the later lookups.
            if ((TryState.shortname == state) && (_shortnames.TryGetValue(argument, out result!)) && (result != null))
            {
                return true;
            }
            if ((TryState.guid == state) && Guid.TryParse(argument, out var g) && _guidmap.TryGetValue(g, out result!))
            {
                return true;
            }
            if ((TryState.number == state) && int.TryParse(argument, out var c) && _syntaxmap.TryGetValue(c, out result!))
            {
                return true;
            }
        }
        result = null!;
        return false;
    }

    private enum TryState { fullname, shortname, guid, number }

    public bool TryGetTypeByNumber(int id, out Type result) => _syntaxmap.TryGetValue(id, out result!);

    /// <summary>
    /// Falls back to the full name for types that got no primary name.
    /// </summary>
    public string GetID(Type type) => (_typeprimaryname.TryGetValue(type, out var tag) ? tag : type.FullName)!;

    public int GetNumericTypeIdentifier(Type type)
    {
        // An unregistered type logs a warning and yields 0.
        if (!_idrmap.TryGetValue(type, out var n))
        {
            Log.Warning("W2054-21: numeric identifier not given for type [" + type.Name + "].");
        }
        return n;
    }

    public void AddTypeIdentifier(Type type, int number, string? realm = null)
    {
        _ = (_state == State.frozen ? throw new InvalidOperationException("E2174-07: serialization type collection is frozen.") : 0);

        // Numbers must be unique across types. Giving a type a second number updates the reverse
        // map, but the old number still resolves to that type.
        if (_syntaxmap.ContainsKey(number))
        {
            throw new ArgumentException("E2174-06: syntax " + number + " was is already in use, type [" + type.Name + "].");
        }
        _syntaxmap.Add(number, type);

        if (_idrmap.ContainsKey(type))
        {
            Log.Warning("W2174-08: identifier already set for [" + type.Name + "], updating.");
        }

        _idrmap[type] = number;
    }

    public void Freeze()
    {
        // Only the modifying state is frozen here; other states are left as they are.
        if (_state == State.modifing)
        {
            _state = State.frozen;
        }
    }

    private class Candidate
    {
        public int Score;
        public ISerializationIdentifierAttribute Attribute;
        public int Tag { get => Attribute.Tag; }

        public Candidate(ISerializationIdentifierAttribute sid, int score) => (Attribute, Score) = (sid, score);
    }

    static private int GetSerializationIdentifierScoreOffset(string realm, ISerializationIdentifierAttribute sid)
    {
        var score = 0;

        // Lower scores win. A GUID adds 10000; the collection's own realm subtracts 1000, and that
        // includes both being null; any other realm adds 1000. With realm "a", an in-realm numeric
        // tag scores about -999 and beats a realm-less tag (about 2), which beats any GUID.
        if (sid.IsGuid)
        {
            score += 10000;
        }

        if (sid.Realm == realm)
        {
            score -= 1000;
        }
        else if (sid.Realm != null)
        {
            score += 1000;
        }
        return score;
    }

    public static ISerializationIdentifierAttribute? SelectSerializationIdentifier(string? realm, Type type)
    {
        var candidates = new List<Candidate>();
        var matches = 0;
        foreach (var sid in type.GetCustomAttributes(false).OfType<ISerializationIdentifierAttribute>())
        {
            matches++;
            // The running count adds the attribute's position, so ties go to the attribute
            // returned first.
            candidates.Add(new(sid, matches + GetSerializationIdentifierScoreOffset(realm!, sid)));
        }
        // Returns null when the type has no identifier attributes.
        return (candidates.OrderBy(c => c.Score).FirstOrDefault()?.Attribute);
    }

    private void AddTypeFromAttributes(Type type)
    {
        var sid = SelectSerializationIdentifier(Realm, type);
        if (sid != null)
        {
            if (sid.IsGuid)
            {
                // GUID identifiers set the primary name and the GUID map.
                _typeprimaryname.Add(type, sid.Guid.ToString());
                // The GUID map is keyed by the GUID parsed back from the same string used as the
                // primary name.
                _guidmap.Add(Guid.Parse(sid.Guid.ToString()), type);
            }
            else
            {
                // A duplicate tag throws here, and Dictionary.Add also throws if a type is
                // registered twice.
                AddTypeIdentifier(type, sid.Tag, sid.Realm);
                if (EnableJsonNames)
                {
                    _typeprimaryname.Add(type, type.Name);
                }
                else
                {
                    _typeprimaryname.Add(type, "#" + sid.Tag);
                }
            }
        }

        _fullnames.Add(type.FullName!, type);
        // A second type with the same short name sets the entry to null, and any further type with
        // that name leaves it null.
        if (_shortnames.ContainsKey(type.Name))
        {
            _shortnames[type.Name] = null; // Ambigous!
        }
        else
        {
            _shortnames.Add(type.Name, type);
        }
    }

}
