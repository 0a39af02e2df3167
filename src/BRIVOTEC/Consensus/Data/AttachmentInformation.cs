/*
 * Plain field holder for one stored attachment, with its content and the master list position and
 * timestamp it belongs to.
 */
using System;

namespace BRIVOTEC.Consensus.Data
{
    public class AttachmentInformation
    {
        public string ContentType;
        public string? Index;
        public byte[] Content;
        public DateTime MasterTimestamp;
        public long MasterSequence;
        public int Position;
        public byte[] AttachmentDigest;
    }//class AttachmentInformation
}
