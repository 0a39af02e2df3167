/*
 * The comparer serializes each record with the catalog serializer and compares the resulting
 * bytes.
 */
using System.Collections.Generic;
using Common;
using Security.Interfaces.Catalogs;
using Security.Serialization;
using global::Serialization.BER;

namespace Security.Catalogs.Implementation.Compact
{
    static class Comparers
    {
        /// <summary>
        /// Two records are equal when their catalog encodings are equal.
        /// </summary>
        public static readonly IEqualityComparer<CatalogKeyRecord> CatalogKeyRecordComparer = new RecordComparer();

        private class RecordComparer : IEqualityComparer<CatalogKeyRecord>
        {
            /// <summary>
            /// The reference check makes a record equal to itself. When exactly one side is null
            /// the records are unequal.
            /// </summary>
            public bool Equals(CatalogKeyRecord a, CatalogKeyRecord b)
                => ReferenceEquals(a, b) || (a != null && b != null && ByteArrayComparer.Instance.Equals(Encode(a), Encode(b)));

            /// <summary>
            /// The hash covers only the key ID. Records that differ only in other fields therefore
            /// share a hash, and Equals tells them apart.
            /// </summary>
            public int GetHashCode(CatalogKeyRecord record)
                => ByteArrayComparer.Instance.GetHashCode(record.KeyID);

            private static byte[] Encode(CatalogKeyRecord record)
            {
                var writer = new BERWriter();
                new CatalogRecordSerializer().Serialize(record, writer);
                return writer.Data;
            }
        }
    }
}
