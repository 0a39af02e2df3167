/*
 * Opens a spooler over a set of field buckets, with optional sort columns. Later spooler
 * instructions keep a reference to this instance and read its StackIndex and Address when they
 * emit or print, so they see whatever values are set at that time. It plays the ICursorAllocate
 * role that SpoolerClose pairs with through ICursorRelease.
 */
using Common;
using SQL2DB.Diagnostics;
using SQL2DB.Extensions;
using SQL2DB.Interfaces;
using SQL2DB.Language;
using SQL2DB.LogicalSchema;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SQL2DB.Op.Spooler
{
    [Opcode(OpcodeClass.Variable)]
    internal class SpoolerCreate : SpoolerInstruction, ICursorAllocate
    {
        public Bucket[] Fields { get; }
        public bool IsOrdered
        {
            get
            {
                return Ordering != null && Ordering.Length > 0;
            }
        }
        public SortColumn[] Ordering { get; }
        public int Slot { get; set; }
        public int StackIndex { get; set; }
        public SpoolerCreate(IEnumerable<Bucket> fields, IEnumerable<SortColumn> ordering = null) : base()
        {
            Fields = fields.ToArray();
            Ordering = ordering?.ToArray();
        }
        protected override string DecorateToString(string result)
        {
            // The type list is padded to 24 characters before the field list, so the Fields text
            // starts in the same column on every listing line.
            result += ("( " + Fields.Select(f => f.BucketDataType.GetReparseableString()).ToSeparatorList() + " )").PadRight(24);
            result += "Fields: " + Fields.Select(e => e.ToSQL()).ToSeparatorList();
            if (Ordering != null && Ordering.Any())
            {
                result += " Ordering: ( " + Ordering.Select(e => e.FieldID.ToString() + ": " + e.ToSQL()).ToSeparatorList() + " )";
            }
            return result;
        }
        /// <summary>
        /// Everything goes into one data block: marker 11, the negated StackIndex, and the
        /// serialized record layout. Then comes either marker 12 with a count and an (order, field
        /// id) pair per sort column, or a single 0. An empty but non-null Ordering still takes the
        /// marker 12 path with a count of 0, although IsOrdered reports false.
        /// </summary>
        public override void Emit(IInstructionWriter writer)
        {
            using (var ms = new MemoryStream())
            {
                ms.WriteVarInteger(11);
                ms.WriteVarInteger(-StackIndex);
                new PhysicalSchema.RecordLayoutWriter().Serialize(ms, Fields);
                if (Ordering != null)
                {
                    ms.WriteVarInteger(12);
                    ms.WriteVarInteger(Ordering.Length);
                    foreach (var o in Ordering)
                    {
                        ms.WriteVarInteger((int)o.Order);
                        ms.WriteVarInteger(o.FieldID);
                    }
                }
                else
                {
                    ms.WriteVarInteger(0);
                }
                writer.WriteData(ms.ToArray());
            }
        }
    }
}
