/*
 * Turns an attachment's anchor key, content key, content type and index into bytes for signing,
 * and hashes the plain binary form of them into an attachment key. SerializeAttachmentToBeSigned
 * chooses between that binary form and a DER sequence by signature method. ComputeAttachmentKey
 * always uses the binary form, so the key does not depend on how the attachment is signed. Both
 * forms pass every element through the same validators. These require two keys of the SHA-256
 * digest length and non-blank strings, and they normalize the strings by trimming and lowercasing.
 */
using DRATAVEL.Data;
using DRATAVEL.Exceptions;
using Common;
using Serialization.BER;
using System;
using System.Collections.Generic;
using System.IO;

namespace DRATAVEL.Serialization
{
    /// <summary>
    /// Formatter method used to serialize attachment envelope attributes.
    /// </summary>
    public class AttachmentSerializer
    {
        #region Public Methods

        /// <summary>
        /// Serialize the attachment-to-be-signed.
        /// </summary>
        /// <returns>ATBS serialization.</returns>
        public byte[] SerializeAttachmentToBeSigned(AttachmentToBeSigned atbs, SignatureMethod method = SignatureMethod.Default, DateTime signaturetime = default, string signerkeyid = null)
        {
            byte[] result;

            // Only Default takes the binary form. Every other method goes to the DER path, which
            // accepts P4689 alone, so signaturetime and signerkeyid matter only there.
            if (SignatureMethod.Default == method)
            {
                result = SerializeAttachmentTbsDefault(atbs);
            }
            else
            {
                result = SerializeAttachmentTbsDer(atbs, method, signaturetime, signerkeyid);
            }
            return result;
        }

        /// <summary>
        /// Compute attachment key.
        /// </summary>
        /// <returns>Attachment secure hash.</returns>
        public byte[] ComputeAttachmentKey(AttachmentToBeSigned atbs)
        {
            // The hash is taken over the validated, normalized form. Two attachments whose content
            // type or index differ only in case or surrounding spaces therefore get the same key.
            return SerializeAttachmentTbsDefault(atbs).ToSHA256();
        }

        /// <summary>
        /// Compute attachment key.
        /// </summary>
        /// <returns>Attachment secure hash.</returns>
        public byte[] ComputeAttachmentKey(byte[] anchorkey, AttachParameters p)
        {
            // Wraps the anchor key and parameters in an AttachmentToBeSigned so the key comes from
            // the same serialization as the instance overload.
            return ComputeAttachmentKey(new AttachmentToBeSigned(anchorkey, p));
        }

        /// <summary>
        /// Compute attachment key.
        /// </summary>
        /// <returns>Attachment secure hash.</returns>
        public static byte[] ComputeAttachmentKey(byte[] anchorkey, byte[] contentkey, string contenttype, string index)
        {
            // The serializer holds no state, so a throwaway instance gives the same result as any
            // other.
            return new AttachmentSerializer()
                    .ComputeAttachmentKey(
                        new AttachmentToBeSigned()
                        {
                            AnchorKey = anchorkey,
                            ContentKey = contentkey,
                            ContentType = contenttype,
                            Index = index
                        }
                    );
        }


        #endregion

        #region Private Methods

        /// <summary>
        /// Serialize an attachment envelope attributes for signing.
        /// </summary>
        /// <param name="atbs">Attachment to be signed.</param>
        /// <param name="method">Signature method.</param>
        /// <param name="signaturetime">Signature timestamp.</param>
        /// <param name="keyid">Signer identities.</param>
        private byte[] SerializeAttachmentTbsDer(AttachmentToBeSigned atbs, SignatureMethod method, DateTime signaturetime, string keyid)
        {
            // The elements are built, and so validated, before the method is checked. A bad key or
            // blank string is therefore reported ahead of an unsupported method. The sequence
            // order is method number, anchor key, content key, content type, index.
            List<BERNode> elements =
            [
                BERNode.CreateSignedInteger((int)method),
                BERNode.CreateOctetString(ValidateKey(atbs.AnchorKey)),
                BERNode.CreateOctetString(ValidateKey(atbs.ContentKey)),
                BERNode.CreateUTF8String(ValidateString(atbs.ContentType, nameof(atbs.ContentType))),
                BERNode.CreateUTF8String(ValidateString(atbs.Index, nameof(atbs.Index))),
            ];
            if (SignatureMethod.P4689 == method)
            {
                // The signer key id enters as the bytes Base32Encoding.GetBytes returns for it,
                // followed by the signature time as a GeneralizedTime. Both make this form vary by
                // signer and by moment, which the attachment key does not.
                elements.Add(BERNode.CreateOctetString(Base32Encoding.GetBytes(keyid)));
                elements.Add(BERNode.CreateGeneralizedTime(signaturetime));
            }
            else
            {
                // Reached for any method other than Default and P4689.
                throw new NotSupportedException($"E4689-02: CUBE attachment signature method {method} was not suppored.");
            }
            return BERNode.CreateSequence(elements.ToArray()).GetOuterBytes();
        }

        /// <summary>
        /// Serialize an attachment to be signed.
        /// </summary>
        /// <param name="atbs">Attachment to be signed.</param>
        /// <returns>Data to be signed.</returns>
        private byte[] SerializeAttachmentTbsDefault(AttachmentToBeSigned atbs)
        {
            byte[] result;

            using (MemoryStream buffer = new())
            {
                using (BinaryWriter w = new(buffer))
                {
                    // A leading byte of 1 starts the binary form. The keys follow as raw bytes
                    // with no length prefix, since ValidateKey fixes their length.
                    w.Write((byte)1);
                    w.Write(ValidateKey(atbs.AnchorKey));
                    w.Write(ValidateKey(atbs.ContentKey));
                    // BinaryWriter writes each string as a 7-bit encoded length followed by its
                    // UTF-8 bytes, so "png" becomes the byte 3 and then the three characters.
                    w.Write(ValidateString(atbs.ContentType, nameof(atbs.ContentType)));
                    w.Write(ValidateString(atbs.Index, nameof(atbs.Index)));

                    result = buffer.ToArray();
                }
            }
            return result;
        }

        /// <summary>
        /// Validate key element.
        /// </summary>
        /// <returns>validated key.</returns>
        private byte[] ValidateKey(byte[] key)
        {
            // A null key is reported as missing, and a key of any other length as malformed.
            if (null == key)
            {
                throw new DataElementRequiredException("E4288-08: element key required.");
            }
            if (ByteLength.SHA256Digest != key.Length)
            {
                throw new DataElementMalformedException("E4288-07: element key 256-bit value required.");
            }
            return key;
        }

        /// <summary>
        /// Validate and reformat string element.
        /// </summary>
        /// <param name="argument">String argument value.</param>
        /// <returns>normalized string.</returns>
        private string ValidateString(string argument, string elementname)
        {
            // Null, empty and whitespace-only values all count as missing; elementname names the
            // element in the message.
            if (string.IsNullOrWhiteSpace(argument))
            {
                throw new DataElementRequiredException($"E4288-06: CUBE data element {elementname.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} required.");
            }
            // For example, " Image/PNG " becomes "image/png". The invariant culture keeps the
            // lowercasing independent of the machine's locale.
            return argument.Trim().ToLowerInvariant();
        }

        #endregion
    }
}
