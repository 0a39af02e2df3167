/*
 * Translates between X.500 attribute object identifiers and their short names, in both directions.
 * Two dictionaries are filled once by the static constructor with CN, C, O, OU and E.
 */
using Serialization.BER;
using System.Collections.Generic;

namespace Security.X500
{
    public static class AttributeNameRFC2253
    {
        private static Dictionary<ObjectIdentifier, string> _oidToName;
        private static Dictionary<string, ObjectIdentifier> _nameToOid;

        public static string GetName(ObjectIdentifier oid)
        {
            // An identifier without a short name falls back to its own string form.
            if(_oidToName.TryGetValue(oid, out var name))
            {
                return name;
            }
            return oid.ToString();
        }
        public static ObjectIdentifier GetOID(string name)
        {
            // Lookup uses the default case-sensitive string comparison. An unknown name such as
            // "cn" returns null, so callers must check for null.
            if (_nameToOid.TryGetValue(name, out var oid))
            {
                return oid;
            }
            return null;
        }

        private static void AddPair(ObjectIdentifier oid, string name)
        {
            // The indexer overwrites rather than throws, so a repeated pair replaces the earlier
            // mapping in each direction.
            _oidToName[oid] = name;
            _nameToOid[name] = oid;
        }
        static AttributeNameRFC2253()
        {
            _oidToName = new Dictionary<ObjectIdentifier, string>();
            _nameToOid = new Dictionary<string, ObjectIdentifier>();

            AddPair(ObjectIdentifiers.CommonNameAttribute, "CN");
            AddPair(ObjectIdentifiers.CountryAttribute, "C");
            AddPair(ObjectIdentifiers.OrganizationAttribute, "O");
            AddPair(ObjectIdentifiers.OrganizationUnitAttribute, "OU");
            AddPair(ObjectIdentifiers.EmailAttribute, "E");
        }
    }
}
