/*
 * Instruction that carries a set of lock requests. The constructor copies the requests into a list
 * and defers encoding them. LockRequestWriter.Encode then runs once, on the first read of Data,
 * and Emit writes only that encoded byte block. The text form lists the requests themselves.
 */
using Common;
using SQL2DB.Interfaces;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SQL2DB.Op.Locking
{
    [Opcode(OpcodeClass.Variable, false)]
    class LockSelect : Instruction
    {
        #region Members

        private readonly Lazy<byte[]> _data;

        #endregion

        public List<ILockRequest> Requested { get; }

        public byte[] Data { get { return _data.Value; } }


        #region Construction

        public LockSelect(IEnumerable<ILockRequest> request)
        {
            // ToList copies the sequence, so later changes to the caller's collection do not reach
            // this instruction.
            Requested = request.ToList();
            // Encoding is cached on first use. Because Requested is a mutable list, edits made
            // before Data is first read are encoded, and later edits are not.
            _data = new Lazy<byte[]>(() => ValidateData(Requested));
        }

        #endregion

        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) + Requested.ToSeparatorList();
        }

        public override void Emit(IInstructionWriter writer)
        {
            writer.WriteData(Data);
        }

        private byte[] ValidateData(IEnumerable<ILockRequest> requested)
        {
            return LockRequestWriter.Encode(requested);
        }

        private string DecodeData()
        {
            StringBuilder sb = new StringBuilder();
            for(int i=0; i<Data.Length; i+=4)
            {
                string locktype = ((LOCK_TYPE)Data[i]).ToString()?.TrimPrefix("Lock").ToUpper() ?? "";
                string lockmode = ((LOCK_MODE)Data[i+1]).ToString()?.TrimPrefix("Lock").ToUpper() ?? "";

                if(0 < sb.Length)
                {
                    sb.Append(" ");
                }

                sb.Append(locktype + " " + lockmode);
            }

            return sb.ToString();
        }
    }
}
