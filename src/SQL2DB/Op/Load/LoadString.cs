/*
 * Pushes a string literal typed as a VARCHAR sized to the string. Emit writes the VARCHAR type id
 * with the command-data flag, then the string's UTF-8 bytes.
 */
using System;
using System.Text;
using SQL2DB.DataTypes;
using SQL2DB.Language;
using Common;
using SQL2DB.Interfaces;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.Op.Load
{
    /// <summary>
    /// Implements a primitive string load instruction.
    /// </summary>
    [Opcode(OpcodeClass.Variable, false)]
    public class LoadString : LoadInstruction
    {
        #region Properties
        public override string StringValue { get; }

        #endregion

        #region Construction

        public LoadString(string s)
        {
            // A null string is rejected.
            s = s ?? throw new ArgumentNullException(nameof(s));

            var v = new VARCHAR();

            // The maximum length counts UTF-16 chars, while Emit writes UTF-8 bytes, which can be
            // more: 'é' is one char but two bytes.
            v.SetMaximumLength(s.Length);
            _dt = v;

            StringValue = s;
        }

        #endregion

        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result);
        }

        public override void Emit(IInstructionWriter writer)
        {
            writer.WriteType(DataTypeIdentifier.VARCHAR, IsCommandData);
            writer.WriteData(Encoding.UTF8.GetBytes(StringValue));
        }
    }
}
