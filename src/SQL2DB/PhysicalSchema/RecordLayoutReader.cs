/*
 * Reads a layout description into record fields: a leading value that is discarded, an entry
 * count, and then for each entry a type id, flags, an optional length and an optional name. Each
 * field is built with its zero-based entry index.
 */
using System.Collections.Generic;
using System.IO;
using Common;
using SQL2DB.DataTypes.Abstract;
using SQL2DB.Diagnostics;
using SQL2DB.Extensions;
using SQL2DB.Factory;
using SQL2DB.LogicalSchema;
using SQL2DB.Records;

namespace SQL2DB.PhysicalSchema
{
    internal class RecordLayoutReader
    {
        public IEnumerable<IRecordField> Deserialize(byte[] buffer)
        {
            List<IRecordField> list = new List<IRecordField>();
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                // The first varint is read and thrown away; RecordLayoutWriter writes 8 in this
                // place.
                _ = (int)ms.ReadVarInteger();

                int entrycount = (int)ms.ReadVarInteger();
                for (int k = 0; k < entrycount; k++)
                {
                    DataType type = DataTypeFactory.Create((DataTypeIdentifier)(int)ms.ReadVarInteger());
                    VM_RECORD_FIELD_FLAGS flags = (VM_RECORD_FIELD_FLAGS)(int)ms.ReadVarInteger();
                    bool hasfieldlength = ((flags & VM_RECORD_FIELD_FLAGS.FieldLength) != 0);
                    bool hasfieldlimit = ((flags & VM_RECORD_FIELD_FLAGS.MaximumLength) != 0);
                    bool hasfieldname = ((flags & VM_RECORD_FIELD_FLAGS.FieldName) != 0);
                    // Either length flag means one varint follows, and it is applied as the type's
                    // maximum length.
                    if (hasfieldlength | hasfieldlimit)
                    {
                        type.SetMaximumLength((int)ms.ReadVarInteger());
                    }
                    // Without the FieldName flag no string is read and the field gets a null name.
                    string name = hasfieldname ? ms.ReadString() : null;
                    list.Add(new ClientRecordField(k, type, name));
                }
            }
            return list;
        }
    }
}
