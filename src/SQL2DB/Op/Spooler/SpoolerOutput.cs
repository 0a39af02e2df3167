/*
 * Spooler output instruction bound to a SpoolerCreate.
 */
using System;
using System.Linq;

namespace SQL2DB.Op.Spooler
{
    [Opcode(OpcodeClass.Single, false)]
    class SpoolerOutput : SpoolerSubsequentInstruction
    {
        #region Properties

        /// <summary>
        /// Pops one value per spooler field, so a spool with four fields gives a balance of -4; the
        /// text form shows the same field count.
        /// </summary>
        public override int Balance { get { return -Open.Fields.Length; } }

        #endregion

        public SpoolerOutput(SpoolerCreate open)
            : base(open)
        {
        }

        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) + " " + Open.Fields.Length.ToString();
        }

    }
}
