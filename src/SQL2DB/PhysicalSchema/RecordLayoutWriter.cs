/*
 * Writes a layout description for a sequence of buckets: the value 8, the bucket count, and for
 * each bucket its type id, flags, an optional length and an optional name, then a closing zero.
 * The byte-array overload runs the stream overload over a MemoryStream and returns what was
 * written.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using SQL2DB.Diagnostics;
using SQL2DB.Extensions;
using SQL2DB.Factory;
using SQL2DB.Language;
using SQL2DB.LogicalSchema;

namespace SQL2DB.PhysicalSchema;

internal class RecordLayoutWriter
{
    public byte[] Serialize(IEnumerable<Bucket> values, bool includenames = true)
    {
        using (MemoryStream ms = new MemoryStream())
        {
            Serialize(ms, values, includenames);
            return ms.ToArray();
        }
    }

    public void Serialize(Stream s, IEnumerable<Bucket> values, bool includenames = true)
    {
        s.WriteVarInteger(8);

        // The sequence is enumerated twice, once by Count and once by the loop, so it must yield
        // the same items both times or the count will not match the entries.
        s.WriteVarInteger(values.Count());
        foreach (Bucket source in values)
        {
            IDataType type = source.BucketDataType;
            DataTypeIdentifier typeid = type.SerializeAsTypeID;
            // A bucket whose type serializes as id 0 fails this check.
            RuntimeChecking.Check(typeid != 0, "E4241-08: record layout bucket [" + source + "] datatype undefined.");
            bool isfixedlength = type is DataTypes.Abstract.FixedLengthDataType;
            bool isvarlength = type is DataTypes.Abstract.VariableLengthDataType;
            // A name is taken only when names are wanted and the bucket implements INamedValue;
            // empty names become null, so they set no FieldName flag.
            string name = includenames ? (source as INamedValue)?.Name : null;
            if (string.IsNullOrEmpty(name))
            {
                name = null;
            }
            int length = 0;
            VM_RECORD_FIELD_FLAGS flags = VM_RECORD_FIELD_FLAGS.None;
            if (isfixedlength)
            {
                flags |= VM_RECORD_FIELD_FLAGS.FieldLength;
                length = type.FixedPartLength;
                RuntimeChecking.Check(0 < length, "E4241-09: non-zero field length required.");
            }
            else if (isvarlength)
            {
                flags |= VM_RECORD_FIELD_FLAGS.MaximumLength;
                // A variable-length type with no positive MaximumLength uses
                // MaximumAllowableLength instead.
                length = (0 < type.MaximumLength) ? type.MaximumLength : type.MaximumAllowableLength;
            }
            if (name != null)
            {
                flags |= VM_RECORD_FIELD_FLAGS.FieldName;
            }
            s.WriteVarInteger((int)typeid);
            s.WriteVarInteger((int)flags);
            // The length varint follows the flags only when it is positive.
            if (0 < length)
            {
                s.WriteVarInteger(length);
            }
            if (name != null)
            {
                s.WriteString(name);
            }
        }
        // A zero closes the list of entries.
        s.WriteVarInteger(0);
    }
}
