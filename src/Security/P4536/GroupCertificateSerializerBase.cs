/*
 * Encodes and decodes group membership certificates as BER. The outer sequence holds a body
 * (version, group URI, assertion sequence) and a sequence of signatures over the body's encoded
 * bytes. Encoding signs each signature entry that has no data yet; decoding parses the structure
 * strictly by position and then validates every signature. Subclasses supply ResolveSigner to map
 * a signer reference to an X.509 certificate, and they may tighten the username and group URI
 * checks. Signature failures during decoding are recorded and logged rather than thrown, so
 * callers must check IsValid.
 */
using Common;
using Security.P4536.Data;
using Serialization.BER;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Security.P4536
{
    public abstract class GroupCertificateSerializerBase
    {
        /// <summary>
        /// Tag of the optional subgroup wrapper in an assertion (context class, constructed, number
        /// 1), which DecodeAssertion compares against.
        /// </summary>
        public static Tag CustomTag1 = new X690Tag(TagClass.CONTEXT, true, 1);

        /// <summary>
        /// Returning null means the signer was not found; signing then throws, while validation
        /// only records the failure.
        /// </summary>
        protected abstract X509Certificate2 ResolveSigner(GroupSignerReference signer);

        /// <summary>
        /// Logs only when the condition is true, and attaches data to the log entry.
        /// </summary>
        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
                Log.CreateWarning().WithHeader(message).WithData(data).Submit();
        }

        public byte[] EncodeGMC(GroupCertificateData argument)
        {
            // Usernames and the group URI are validated while the body is built, so bad input
            // throws before any signature is computed.
            BERNode[] assertions = argument.Assertions.Select(EncodeAssertion).ToArray();
            BERNode[] signatures;

            BERNode body = BERNode.CreateSequence(new List<BERNode>
            {
                BERNode.CreateSignedInteger(1),
                BERNode.CreateUTF8String(ValidateGroupURI(argument.GroupURI)),
                BERNode.CreateSequence(assertions)
            }.ToArray());

            // These exact bytes are what gets signed. DecodeGMC verifies against the outer bytes
            // of the parsed body node, so both sides must agree on this encoding.
            byte[] tobesigned = body.GetOuterBytes();

            foreach (GroupCertificateSignature sig in argument.Signatures)
            {
                // Entries that already carry signature data are kept as they are. Only empty
                // entries are signed, and the result is stored back on the caller's objects.
                if (sig.VerifyData == null)
                    ComputeSignature(tobesigned, sig);
            }

            signatures = argument.Signatures.Select<GroupCertificateSignature, BERNode>(s => { return EncodeSignature(tobesigned, s); }).ToArray();

            return BERNode.CreateSequence(new BERNode[] { body, BERNode.CreateSequence(signatures) }).GetOuterBytes();
        }

        public GroupCertificateData DecodeGMC(byte[] argument)
        {
            GroupCertificateData result = new GroupCertificateData();
            BERNode top = BERNode.Parse(argument);
            // State 1 expects the body, 2 the signature sequence, and 0 means both were read; a
            // third element throws E4536-23.
            int state = 1;
            byte[] verify = null;

            foreach (BERNode item in top.Nodes)
            {
                switch (state)
                {
                    // Keeps the body's own received bytes for the signature checks, rather than a
                    // re-encoding of the decoded data.
                    case 1: DecodeBody(result, item); verify = item.GetOuterBytes(); state = 2; break;
                    case 2:
                        {
                            result.Signatures = DecodeSignatures(item).ToList<GroupCertificateSignature>();
                            state = 0;
                            break;
                        }
                    default: throw new ArgumentException("E4536-23: group certificate malformed.");
                }
            }

            // Fewer than two top-level elements leave state at 1 or 2, which throws here.
            if (state != 0)
                throw new ArgumentException("E4536-24: group certificate malformed.");

            // Every signature is validated. A failed one is marked and logged, and decoding still
            // returns the result.
            foreach (GroupCertificateSignature sig in result.Signatures)
                ValidateSignature(verify, sig);

            return result;
        }

        private void DecodeBody(GroupCertificateData result, BERNode container)
        {
            // Positions are 1 version, 2 group URI and 3 assertions; a fourth element throws
            // E4536-27.
            int state = 1;

            foreach (BERNode node in container.Nodes)
            {
                switch (state)
                {
                    case 1: { int version = node.GetInt32(); state = 2; break; }
                    case 2: { result.GroupURI = node.GetUTF8String(); state = 3; break; }
                    // ToList forces the lazy assertion decoding here, so malformed assertions
                    // throw inside DecodeBody.
                    case 3: { result.Assertions = DecodeAssertions(node).ToList<GroupCertificateAssertion>(); state = 0; break; }
                    default: throw new ArgumentException("E4536-27: group certificate malformed.");
                }
            }
        }

        private BERNode EncodeSignature(byte[] tobesigned, GroupCertificateSignature signature)
        {
            List<BERNode> nodes = new List<BERNode>();
            string algo = signature.Algorithm;

            nodes.Add(BERNode.CreateUTF8String(signature.Signer.UserName));
            // Fixed part is the username, then the signature bytes. Algorithm and key identifier
            // follow as context tags 1 and 2, each only when it is non-null.
            nodes.Add(BERNode.CreateOctetString(signature.VerifyData));

            if (algo != null)
                nodes.Add(BERNode.CreateContextSpecific(1, BERNode.CreateUTF8String(algo)));

            string kid = signature.Signer.KeyIdentifier;

            if (kid != null)
                nodes.Add(BERNode.CreateContextSpecific(2, BERNode.CreateUTF8String(kid)));

            return BERNode.CreateSequence(nodes.ToArray());
        }

        private GroupCertificateSignature DecodeSignature(BERNode container)
        {
            GroupCertificateSignature signature = new GroupCertificateSignature();
            int state = 1;

            foreach (BERNode item in container.Nodes)
            {
                switch (state)
                {
                    case 1:
                        signature.Signer = new GroupSignerReference();
                        signature.Signer.UserName = item.GetUTF8String();
                        // Default key identifier is the segment after the first slash: "user/k1"
                        // gives "k1", and "user" gives null. A later tag 2 overrides it.
                        signature.Signer.KeyIdentifier = signature.Signer.UserName.Split('/').Skip(1).FirstOrDefault();
                        state = 2;
                        break;
                    case 2:
                        signature.VerifyData = item.Value;
                        state = 0;
                        break;
                    default:
                        // After the two fixed fields, further nodes are extensions chosen by tag
                        // number in any order. A repeated tag overwrites the earlier value, and an
                        // unknown number throws.
                        switch (item.Tag.Number)
                        {
                            case 1: { signature.Algorithm = item.Nodes[0].GetUTF8String(); break; }
                            case 2: { signature.Signer.KeyIdentifier = item.Nodes[0].GetUTF8String(); break; }
                            default: throw new ArgumentException("E4536-29: group certificate malformed, extension tag " + item.Tag.Number + " was not supported.");
                        }
                        break;
                }
            }

            // A missing username or missing signature bytes leave the state nonzero and throw
            // E4536-30.
            if (state != 0)
                throw new ArgumentException("E4536-30: group certificate malformed.");

            return signature;
        }

        private IEnumerable<GroupCertificateSignature> DecodeSignatures(BERNode container)
        {
            foreach (BERNode node in container.Nodes)
            {
                GroupCertificateSignature signature = DecodeSignature(node);
                yield return signature;
            }
        }

        private void ValidateSignature(byte[] tobesigned, GroupCertificateSignature signature)
        {
            // Set before anything can throw, so even a failed attempt records that validation ran.
            signature.WasValidationAttempted = true;

            try
            {
                X509Certificate2 cert = ResolveSigner(signature.Signer);

                // IsValid takes the verification result. On any exception it keeps its previous
                // value, which is false for a freshly decoded signature.
                if (cert != null)
                    signature.IsValid = PKCS1.VerifyPKCS1Signature(cert, tobesigned, signature.VerifyData);
                else
                    throw new ApplicationException("E4538-03: group certificate signer " + signature.Signer.UserName?.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not resolved.");
            }
            catch (Exception ex)
            {
                // Exceptions from signer resolution or verification are stored on the signature
                // and logged, not rethrown.
                Warning(true, "W4538-02: signature validation error: " + ex.Message, ex);
                signature.ValidationError = ex;
            }

            // An invalid signature also logs this second warning, so one failure can produce two
            // log entries.
            if (!signature.IsValid)
                Warning(true, "E4537-01: signature validation failed, ignored.");
        }

        private void ComputeSignature(byte[] tobesigned, GroupCertificateSignature signature)
        {
            // Unlike validation, an unresolved signer here throws, which aborts EncodeGMC.
            X509Certificate2 cert = ResolveSigner(signature.Signer);

            if (cert != null)
                signature.VerifyData = PKCS1.ComputePKCS1Signature(cert, tobesigned);
            else
                throw new ApplicationException("E4538-04: group certificate signer " + signature.Signer?.UserName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not resolved.");
        }

        private BERNode EncodeAssertion(GroupCertificateAssertion a)
        {
            List<BERNode> nodes = new List<BERNode>();

            // Optional subgroup, encoded first inside context tag 1; DecodeAssertion recognizes it
            // only in first position.
            if (a.SubGroup != null)
                nodes.Add(BERNode.CreateContextSpecific(1, BERNode.CreateUTF8String(a.SubGroup)));

            nodes.Add(BERNode.CreateUTF8String(ValidateUserName(a.UserName)));
            nodes.Add(BERNode.CreateUTF8String(a.Role));

            return BERNode.CreateSequence(nodes.ToArray());
        }

        private IEnumerable<GroupCertificateAssertion> DecodeAssertions(BERNode container)
        {
            // Lazy: each node is decoded only when the caller enumerates to it.
            foreach (BERNode node in container.Nodes)
                yield return DecodeAssertion(node);
        }

        private GroupCertificateAssertion DecodeAssertion(BERNode container)
        {
            // State 1 accepts an optional subgroup or falls through to the username, 2 reads the
            // username, 3 the role, and 0 means done.
            int state = 1;
            GroupCertificateAssertion c = new GroupCertificateAssertion();

            foreach (BERNode node in container.Nodes)
            {
                bool next;

                do
                {
                    next = true;

                    switch (state)
                    {
                        case 1:
                            if (node.Tag == CustomTag1)
                            {
                                c.SubGroup = node.Nodes[0].GetUTF8String();
                                state = 2;
                            }
                            else
                            {
                                state = 2;
                                // This node is not the subgroup, so next = false repeats the loop
                                // in state 2 and reads the same node as the username. For example,
                                // {user, role} runs cases 1 and 2 on the first node and case 3 on
                                // the second.
                                next = false;
                            }
                            break;
                        case 2: { c.UserName = node.GetUTF8String(); state = 3; break; }
                        case 3: { c.Role = node.GetUTF8String(); state = 0; break; }
                        // Any node after the role throws.
                        case 0: { throw new ArgumentException("E4536-25: group certificate malformed."); }
                    }
                }
                while (next == false);
            }

            // Too few nodes throw here; for example, a subgroup and username without a role end in
            // state 3.
            if (state != 0)
                throw new ArgumentException("E4536-26: group certificate malformed.");

            return c;
        }

        protected virtual string ValidateUserName(string argument)
        {
            // A null or empty username throws. An override can add rules but must return the value
            // to encode.
            if (String.IsNullOrEmpty(argument))
                throw new ArgumentException("E4536-18: missing or malformed username.");

            return argument;
        }

        protected virtual string ValidateGroupURI(string argument)
        {
            Uri result;
            // Only absolute URIs pass, so a relative value such as "groups/a" throws E4537-14. The
            // string is returned unchanged, not normalized.
            if (Uri.TryCreate(argument, UriKind.Absolute, out result) == false)
                throw new ArgumentException("E4537-14: missing or malformed group-uri.");

            return argument;
        }
    }
}
