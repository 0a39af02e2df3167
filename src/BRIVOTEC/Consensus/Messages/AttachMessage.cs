/*
 * Message keyed like other key messages, carrying a list of attach parameters and a list of attach
 * results.
 */
using System.Collections.Generic;
using tData = DRATAVEL.Data;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages.Abstract;

namespace BRIVOTEC.Consensus.Messages
{
    public class AttachMessage : KeyMessage
    {
        public const ushort TypeID = 0x22;
        public List<tData.AttachParameters> Radicals;
        public List<tData.AttachResult> Results;
    }
}
