using System;
using System.Xml.XPath;
using System.Collections.Generic;
using Common;
using DRATAVEL.Data;
using DRATAVEL.Exceptions;
using Security.Context;

namespace DRATAVEL.Converters
{
   public static class AttachmentAccessConverter
   {
      /// <summary>
      /// Converts a simplified form of the CUBE.2.3 ACL to an AttachmentAccessControl DTO,
      /// which can then be included in an attach parameter set. The text is a whitespace-separated
      /// list of user names, optionally preceded by privilege markers ("read:", "r:", "write:", "w:",
      /// "owner:", "o:") which apply to the user names that follow. The default privilege is read.
      /// </summary>
      /// <param name="acltext">The access control text to parse.</param>
      /// <returns>The result of the parsing.</returns>
      public static AttachmentAccessControl ParseAttachmentAccess(string acltext)
      {
         // Names before any marker get Read. A marker stays in force until the next one, e.g. "u1
         // w: u2 u3 o: u4" gives u1 Read, u2 and u3 Write, and u4 Owner.
         AccessPrivilege currentPrivilege = AccessPrivilege.Read;
         var acl = new AttachmentAccessControl();
         acl.Entries = new List<AccessControlEntry>();
         // acltext must not be null, because Split is called on it directly.
         foreach (string s in acltext.Split(new[] {' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
         {
            // Only a token that ends in a colon is a marker. "r:u1" written without a space does
            // not end in a colon, so it is kept as a user name.
            if (s.EndsWith(":"))
            {
               // Markers compare case-insensitively, so "READ:" and "Read:" act like "read:".
               switch (s.ToLower())
               {
                  case "read:":
                  case "r:":
                     currentPrivilege = AccessPrivilege.Read;
                     continue;
                  case "write:":
                  case "w:":
                     currentPrivilege = AccessPrivilege.Write;
                     continue;
                  case "owner:":
                  case "o:":
                     currentPrivilege = AccessPrivilege.Owner;
                     continue;
                  default:
                     // An unknown marker aborts the whole parse, and no partial list is returned.
                     throw new ArgumentException(
                        $"E5032-05: unsupported privilege {s.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}.");
               }
            }
            acl.Entries.Add(new AccessControlEntry
            {
               Privilege = currentPrivilege,
               UserName = s,
            });
         }
         return acl;
      }


      public static AttachmentAccessControl WithEntry(this AttachmentAccessControl acl, ISecurityContext user, AccessPrivilege privilege = AccessPrivilege.Read)
      {
         // user must not be null. Only its UserName is copied into the new entry.
         return acl.WithEntry(user.UserName, privilege);
      }

      public static AttachmentAccessControl WithEntry(this AttachmentAccessControl acl, string username, AccessPrivilege privilege = AccessPrivilege.Read)
      {
         // Entries are appended without duplicate checks, so one user can hold several entries
         // with different privileges.
         acl.Entries = acl.Entries ?? new List<AccessControlEntry>();
         acl.Entries.Add(new AccessControlEntry { UserName = username, Privilege = privilege });
         return acl;
      }
   }
}
