/*
 * Picks a principal name: the first E value, else the first CN, else "alt:" plus the URI-escaped
 * full name.
 */
using Security.X500;
using System;

namespace Security.Converters
{
    public static class DistinguishedNameConverter
    {
        public static string ConvertToPrincipalName(this DistinguishedName dn)
            => dn.GetFirstOccurenceOf("E")
               ?? dn.GetFirstOccurenceOf("CN")
               ?? "alt:" + Uri.EscapeDataString(dn.ToString());
    }
}
