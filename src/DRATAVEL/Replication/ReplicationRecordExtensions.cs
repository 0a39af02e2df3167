/*
 * Turns any ReplicationRecord into one debug line: an upper-cased type label padded to 24
 * characters, then a few type-specific fields separated by spaces. Keys go through
 * DigestFormatter.To20String and times use the round-trip "O" format. A type with no matching
 * case, such as CertificateReplicationRecord or BackupFileHeader, yields only the padded label.
 */
using DRATAVEL.Replication.Data;
using System;
using System.Text;

using Common;

namespace DRATAVEL.Replication
{
    public static class ReplicationRecordExtensions
    {
        public static string ToDebugString(this ReplicationRecord record)
        {
			string tname;
            var sb = new StringBuilder();

            // A null record throws here at GetType. Names lacking the "ReplicationRecord" ending,
            // such as ReplicationHeader or ContentBindingRecord, keep their full name, giving
            // labels like REPLICATIONHEADER.
            tname = record.GetType().Name.TrimSuffix("ReplicationRecord").ToUpper();
            // The -24 alignment left-justifies the label so details start in the same column; a
            // label longer than 24 characters is not cut but pushes the details right.
            sb.Append($"{tname,-24}");
            // Patterns are tried top to bottom, but no listed type derives from another, so case
            // order does not change which branch runs.
            switch(record)
			{
                case ReplicationHeader hdr:
                    sb.Append($"{hdr.AfterRTS.ToString("O")} " +
                              $"{DigestFormatter.To20String(hdr.StorageKey)} " +
                              $"{hdr.FrameContentLength}");
                    break;
                case ReplicationTrailer trl:
                    sb.Append($"{trl.LastRTS.ToString("O")}");
                    break;
                case AnchorReplicationRecord anchor:
                    sb.Append($"{DigestFormatter.To20String(anchor.AnchorKey)}");
                    break;
                case AttachmentReplicationRecord attach:
                    sb.Append($"{DigestFormatter.To20String(attach.AnchorKey)} " +
                              $"{DigestFormatter.To20String(attach.ContentKey)} " +
                              $"{attach.ContentType}");
                    break;
                case RetentionReplicationRecord retent:
                    sb.Append($"{DigestFormatter.To20String(retent.ItemKey)} " +
                              $"{retent.ItemKind} " +
                              $"{retent.StartTime.ToString("O")} " +
                              $"{((retent.EndTime != default(DateTime)) ? retent.EndTime.ToString("O") : "")}");
                    break;
                case AccessControlReplicationRecord accessctrl:
                    sb.Append($"{accessctrl.UserName} " +
                              $"{accessctrl.Privilege}");
                    break;
                case SignatureReplicationRecord sigrec:
                    sb.Append($"{sigrec.KeyIdentifier} " +
                              $"{sigrec.SignatureMethod} " +
                              $"{DigestFormatter.To20String(sigrec.CertificateContentKey)}");
                    break;
                case PolicyReplicationRecord policyrec:
                    sb.Append($"{DigestFormatter.To20String(policyrec.PolicyKey)} " +
                              $"{policyrec.PolicyOwner} " +
                              $"{policyrec.StorageGroup}");
                    break;
                case ContentReplicationRecord contentrec:
                    sb.Append($"{DigestFormatter.To20String(contentrec.ContentKey)} " +
                              $"{contentrec.ContentLength} " +
                              $"{((contentrec.Content == null) ? "(no content)" : "(available)")}");
                    break;
                case ContentStreamRecord streamrec:
                    sb.Append($"{DigestFormatter.To20String(streamrec.ContentKey)} " +
                              $"{streamrec.ContentLength}");
                    break;
                case ContentBindingRecord contentbind:
                    sb.Append($"{contentbind.MachineName} " +
                              $"{contentbind.URI}");
                    break;

            }

            return sb.ToString();
        }
    }
}
