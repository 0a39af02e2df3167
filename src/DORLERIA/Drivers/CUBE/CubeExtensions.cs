/*
 * Builds the to-be-signed attachment data from an anchor key and insert parameters, and rejects it
 * with E4819-04 when it is incomplete. Otherwise it signs the data with a CubeAttachmentSigner
 * over the same security context, under the context's signer reference.
 */
using DRATAVEL.Data;
using DRATAVEL.Security;
using Security.Context;
using System;

namespace DORLERIA.Drivers.CUBE;

public static class CubeExtensions
{
    public static AttachmentSignature ComputeAttachmentSignature(this ISecurityContext security, byte[] anchorkey, AttachParameters insert)
    {
        var tbs = new AttachmentToBeSigned(anchorkey, insert);

        if (!tbs.IsValid()) throw new System.ArgumentException("E4819-04: attachment signature parameters missing.");

        var signer = security.GetSignerReference();

        return new AttachmentSignatureFormatter(new CubeAttachmentSigner(security)).ComputeSignature(signer, tbs, default);
    }
}
