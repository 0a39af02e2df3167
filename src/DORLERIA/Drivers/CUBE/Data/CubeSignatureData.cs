/*
 * Bundles the anchor key, attach result and signature that CubeDriverBase.ValidateSignature
 * verifies together.
 */
using DRATAVEL.Data;

namespace DORLERIA.Drivers.CUBE.Data
{
    using Common;

    [ObjectDebugCompact]
    public class CubeSignatureData
    {
        public byte[] AnchorKey;
        public AttachResult Attachment;
        public AttachmentSignature Signature;

        public CubeSignatureData()
        {
        }
    }
}
