/*
 * Consensus message that reports a failure as a reason code plus free text; its string form shows
 * only the code.
 */
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages.Abstract;

namespace BRIVOTEC.Consensus.Messages
{
    public class FailureMessage : ConsensusMessage
    {
        public const ushort TypeID = 0x5F;
        public FailureReasonCode ReasonCode;
        public string ReasonText;
        public override string ToString() =>
            $"{GetType().Name}({Sender}," +
            $"{Recipient}," +
            $"{ReasonCode.ToString()})";
    }
}
