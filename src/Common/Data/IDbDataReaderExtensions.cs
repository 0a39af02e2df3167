/*
 * Reads typed column values from an IDataReader by column index, with one shared null rule: a
 * DBNull value throws ArgumentException unless optional is true, in which case a default comes
 * back. Binary columns are copied through a chunked stream, and the date-time readers return
 * values marked as UTC.
 */
using System;
using System.Data;
using System.IO;

namespace Common.Data
{
    public static class IDbDataReaderExtensions
    {
        /// <summary>
        /// Copies the whole field in 4096-byte chunks until GetBytes returns 0, so a 10000-byte
        /// field takes reads of 4096, 4096 and 1808 bytes. The stream is rewound to position 0 for
        /// the caller, who owns and disposes it. No DBNull check is made here; ReadBinary does that
        /// first.
        /// </summary>
        public static MemoryStream ReadStream(this IDataReader reader, int i)
        {
            MemoryStream ms = new();
            byte[] buf = new byte[4096];
            long fieldoffset = 0;
            while (true)
            {
                long k = reader.GetBytes(i, fieldoffset, buf, 0, buf.Length);
                if (0 >= k)
                {
                    break;
                }
                // The field offset advances by the bytes actually read, since the last chunk may
                // be short.
                fieldoffset += k;
                ms.Write(buf, 0, (int)k);
            }
            ms.Position = 0;

            return ms;
        }

        public static byte[] ReadBinary(this IDataReader reader, int i, bool optional = false)
        {
            byte[] output;
            if (reader.IsDBNull(i))
            {
                if (!optional)
                {
                    throw new ArgumentException("E4272-02: column " + i + " value required.");
                }
                // An optional null column yields null, not an empty array.
                output = null;
            }
            else
            {
                using var ms = reader.ReadStream(i);
                output = ms.ToArray();
            }

            return output;
        }

        /// <summary>
        /// The column holds DateTime ticks as a 64-bit integer rather than a date type; the result
        /// is labeled UTC.
        /// </summary>
        public static DateTime ReadDateTimeUTC(this IDataReader reader, int i, bool optional = false)
        {
            DateTime dt;
            if (!reader.IsDBNull(i))
            {
                dt = new DateTime(reader.GetInt64(i), DateTimeKind.Utc);
            }
            else
            {
                if (!optional)
                {
                    throw new ArgumentException("E4689-04: column " + i + " value required.");
                }
                // default(DateTime) stands for a missing value, the same value
                // AddDateTimeParameter sends as DBNull.
                dt = default(DateTime);
            }

            return dt;
        }

        public static DateTime ReadDateTime(this IDataReader reader, int i, bool optional = false)
        {
            DateTime dt;
            if (!reader.IsDBNull(i))
            {
                dt = reader.GetDateTime(i);
                // Keeps the stored clock value and only marks it as UTC; no time-zone conversion
                // takes place.
                dt = new DateTime(dt.Ticks, DateTimeKind.Utc);
            }
            else
            {
                if (!optional)
                {
                    throw new ArgumentException("E4689-05: column " + i + " value required.");
                }
                dt = default(DateTime);
            }

            return dt;
        }

        /// <summary>
        /// For an optional null column this returns defaultvalue, which is null unless the caller
        /// gives one.
        /// </summary>
        public static string ReadString(this IDataReader reader, int column, bool optional = false, string defaultvalue = null)
        {
            string output;
            if (reader.IsDBNull(column))
            {
                if (!optional)
                {
                    throw new ArgumentException("E2716-02: column " + column.ToInvariantString() + " value required.");
                }
                else
                {
                    output = defaultvalue;
                }
            }
            else
            {
                output = reader.GetString(column);
            }

            return output;
        }

        public static int ReadInt32(this IDataReader reader, int column, bool optional = false, int defaultvalue = 0)
        {
            int output;
            if (reader.IsDBNull(column))
            {
                if (!optional)
                {
                    throw new ArgumentException("E2755-02: column " + column.ToInvariantString() + " value required.");
                }
                else
                {
                    output = defaultvalue;
                }
            }
            else
            {
                output = reader.GetInt32(column);
            }

            return output;
        }

        /// <summary>
        /// An optional null column gives 0 unless another default is passed.
        /// </summary>
        public static long ReadInt64(this IDataReader reader, int column, bool optional = false, long defaultvalue = 0)
        {
            long output;
            if (reader.IsDBNull(column))
            {
                if (!optional)
                {
                    throw new ArgumentException("E4265-10: column " + column.ToInvariantString() + " value required.");
                }
                else
                {
                    output = defaultvalue;
                }
            }
            else
            {
                output = reader.GetInt64(column);
            }

            return output;
        }

        /// <summary>
        /// Follows the same null rule; an optional null column gives decimal.Zero unless another
        /// default is passed.
        /// </summary>
        public static decimal ReadDecimal(this IDataReader reader, int column, bool optional = false, decimal defaultvalue = decimal.Zero)
        {
            decimal output;
            if (reader.IsDBNull(column))
            {
                if (!optional)
                {
                    throw new ArgumentException("E3794-10: column " + column.ToInvariantString() + " value required.");
                }
                else
                {
                    output = defaultvalue;
                }
            }
            else
            {
                output = reader.GetDecimal(column);
            }

            return output;
        }
    }
}
