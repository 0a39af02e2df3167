/*
 * Describes the shape of a record set: its field buckets, their serialized layout, and whether
 * field names are included. The layout is serialized once in the constructor, so replacing
 * elements of Fields afterwards does not change Layout. Emit writes a flags byte, with bit 0 set
 * for internal sets, followed by the layout bytes.
 */
using System;
using System.Linq;
using Common;
using SQL2DB.Diagnostics;
using SQL2DB.Language;
using SQL2DB.LogicalSchema;
using SQL2DB.Interfaces;
using SQL2DB.PhysicalSchema;
using SQL2DB.Extensions;
using System.Collections.Generic;

namespace SQL2DB.Op.Record
{
    [Opcode(OpcodeClass.Variable, false)]
    class RecordSetHeader : RecordInstruction
    {
        #region Properties

        public Bucket[] Fields { get; }

        public byte[] Layout { get; }
        public bool IncludeNames { get; }
        public bool IsInternal { get; }

        public RecordSetHeader(IEnumerable<Bucket> values, bool includenames = false)
        {
            IncludeNames = includenames;
            // Internal is simply the inverse of includenames: a header without names is internal
            // and sets flag bit 0x01.
            IsInternal = !includenames;

            // Any null entry is rejected before copying, so Fields never holds null.
            if (values.Any(e => e == null))
            {
                throw new ArgumentException("E2467-33: SQL incomplete values collection.");
            }

            Fields = values.ToArray();
            Layout = new RecordLayoutWriter().Serialize(Fields, IncludeNames);
        }

        #endregion

        protected override string DecorateToString(string result)
        {
            // With names included, each field shows as name plus type; without names only the type
            // is shown, and " Internal" is appended.
            return base.DecorateToString(result) + "( " +
                Fields.Select(f => (IncludeNames && f is INamedValue nv ? nv.Name + " " : "") + f.BucketDataType.GetReparseableString()).ToSeparatorList()
                + " )" + (IsInternal ? " Internal" : "");
        }

        public override void Emit(IInstructionWriter writer)
        {
            byte bt = 0;
            bt |= (byte)(IsInternal ? 0x01 : 0x00);

            writer.WriteFlags(bt);
            writer.WriteData(this.Layout);
        }
    }
}
