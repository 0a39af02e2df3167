/*
 * Decodes a group certificate from a raw buffer and hashes that same buffer with SHA-256 to use as
 * evidence. It builds one member record for each pairing of signature and assertion, then hands
 * all the records to the data accessor's Manifest call in one batch.
 */
using System.Linq;
 
using Common;
using Common.Xml;

using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Converters;
using DRATAVEL.Diagnostics;
using DRATAVEL.Security;
using DRATAVEL.Publisher;

using Serialization.S4450;

using Security.P4536.Data;

namespace DRATAVEL.Network.Services
  {
  internal static class CUBEGroupManagement
    {
    public static void RegisterGroupCertificate(IFunctionCallContext fcc, byte[] content)
      {
      var xv = new CubeGroupCertificateValidator(fcc);
      var gc = xv.DecodeGMC(content);
      var ev = content.ToSHA256();

      // For 2 signatures and 3 assertions, the cross product yields 6 records, each carrying the
      // same evidence hash; an empty list on either side yields none.
      var re = gc.Signatures
        .SelectMany(s => gc.Assertions
          .Select(a => ValidateGroupMemberRecord(gc, s, a, ev)))
            .ToArray();
      
      fcc.DA.Manifest(re);
      }

    static GroupMemberRecord ValidateGroupMemberRecord(GroupCertificateData gmc, GroupCertificateSignature s, GroupCertificateAssertion a, byte[] evidence)
      {
      return new GroupMemberRecord
        {
        GroupURI   = gmc.GroupURI,
        MemberName = a.UserName,
        SignerName = s.Signer.UserName,
        SignerKeyID= s.Signer.KeyIdentifier,
        Evidence   = evidence,
        RoleName   = a.Role,
        };
      }
    }
  }
