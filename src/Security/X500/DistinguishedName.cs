/*
 * Represents a distinguished name as an ordered list of relative names, each a list of attribute
 * pairs. It can be built from a BER node or its bytes, or parsed from text such as "CN=a;O=b". It
 * can be turned back into a BER SEQUENCE of SET_OF nodes, or into the same ';'-separated text.
 * Text parsing gives each attribute its own relative name, while BER input keeps multi-attribute
 * sets together.
 */
using Serialization.BER;
using System.Collections.Generic;
using System.Text;
using System;

namespace Security.X500
{
    /// <summary>
    /// Defines a distinguished name.
    /// </summary>
    public class DistinguishedName
    {
        public IEnumerable<RelativeDistinguishedName> RelativeNames => _rdn;

        private readonly List<RelativeDistinguishedName> _rdn = new();

        public DistinguishedName(BERNode node)
        {
            // Each child of the sequence becomes one relative name, and each grandchild one
            // attribute pair.
            foreach (var e in node.Nodes)
            {
                var rdn = new RelativeDistinguishedName();
                _rdn.Add(rdn);
                foreach (var a in e.Nodes)
                {
                    rdn.Add(new AttributeTypeAndValue(a));
                }
            }
        }

        public DistinguishedName(byte[] dn) : this(BERNode.Parse(dn))
        { }

        public DistinguishedName(string text)
        {
            // Empty pieces are dropped, so "CN=x;;O=y" and a trailing ';' parse the same as
            // "CN=x;O=y".
            var parts = text.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (var e in parts)
            {
                var kv = e.Split(['=']);
                // A piece with no '=' throws.
                if (kv.Length < 2)
                {
                    throw new Exception(string.Format("distinguished name '{0}' is malformed.", text));
                }
                // The name is trimmed before lookup but the value is kept as written, so "CN= x"
                // stores " x". Only CN, C, O, OU and E are recognised, matched case-sensitively,
                // and any other name throws.
                var part = kv[0].Trim();
                var oid = AttributeNameRFC2253.GetOID(part);
                if (null == oid)
                {
                    throw new Exception(string.Format("distinguished name tag '{0}' is unknown.", kv[0]));
                }

                var rel = new RelativeDistinguishedName();
                rel.Add(new AttributeTypeAndValue(oid, kv[1]));
                _rdn.Add(rel);
            }
        }

        public static DistinguishedName Parse(string text)
        {
            return new DistinguishedName(text);
        }

        /// <summary>
        /// Walks relative names and their attributes in order and returns the first value whose
        /// short name matches, or null if none does.
        /// </summary>
        public string GetFirstOccurenceOf(string name)
        {
            foreach (var rel in _rdn)
            {
                foreach (var tv in rel)
                {
                    if (tv.Name == name)
                    {
                        return tv.Value;
                    }
                }
            }
            return null;
        }

        public BERNode ToNode()
        {
            var seq = new BERNode(UniversalTags.SEQUENCE);
            foreach (var rel in _rdn)
            {
                var set = new BERNode(UniversalTags.SET_OF);
                seq.Nodes.Add(set);
                foreach (var tv in rel)
                {
                    set.Nodes.Add(tv.ToNode());
                }
            }
            return seq;
        }

        /// <summary>
        /// Converts to a string suitable for print display.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            foreach (var rel in _rdn)
            {
                foreach (var tv in rel)
                {
                    if (builder.Length > 0)
                    {
                        builder.Append(";");
                    }
                    // Attributes of one relative name are also joined with ';', so the text loses
                    // their grouping. Re-parsing the text yields one attribute per relative name.
                    builder.AppendFormat("{0}={1}", AttributeNameRFC2253.GetName(tv.Type), tv.Value);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// A convenience function for identities based on email
        /// </summary>
        /// <returns></returns>
        public static DistinguishedName FromEmail(string email)
        {
            // Builds the text "E=" followed by the email and parses it, giving one relative name
            // with one email attribute.
            return new DistinguishedName("E=" + email);
        }
    }
}
