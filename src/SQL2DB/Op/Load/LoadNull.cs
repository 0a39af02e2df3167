/*
 * Pushes an untyped NULL, typed as UndefinedDataType.
 */
using System;
using System.Linq;
using SQL2DB.Language;
using SQL2DB.Extensions;
using Common;
using SQL2DB.Interfaces;

namespace SQL2DB.Op.Load
{
    /// <summary>
    /// Implements a load instruction for a untyped NULL value.
    /// </summary>
    [Opcode(OpcodeClass.Single, false)]
    public class LoadNull : LoadInstruction
    {
        #region Properties

        public override string StringValue
        {
            // Returns null, so the text form shows nothing after the mnemonic.
            get { return null; }
        }
        #endregion
        #region Construction

        public LoadNull()
        {
            _dt = new DataTypes.UndefinedDataType();
        }

        #endregion
        public override void Emit(IInstructionWriter writer)
        {
            // Only the undefined type id is written; a NULL has no payload bytes.
            writer.WriteType(_dt.TypeID, false);
        }
    }
}
