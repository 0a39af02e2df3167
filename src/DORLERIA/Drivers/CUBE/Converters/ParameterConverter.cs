/*
 * Turns publication write parameters into the attach parameters sent to the CUBE client. The
 * action decides the shape and defaults to attach. Attach carries the content, a content key and
 * an access-control list built from the readers, writers and owners, while detach carries only the
 * key of the entry to remove. Any other action throws ArgumentException.
 */
using DORLERIA.Repositories.Data;
using DRATAVEL.Data;
using Common;
using System;
using System.Collections.Generic;

namespace DORLERIA.Drivers.CUBE.Converters
{
    internal class ParameterConverter
    {
        public AttachParameters ConvertAttachParameters(PublicationWriteParameters argument)
        {
            AttachParameters result = new AttachParameters();
            result.ContentType = argument.ContentType;
            // An absent attachment index becomes ".".
            result.Index = argument.AttachmentIndex ?? ".";

            // Lowercased before matching, e.g. null gives "attach" and "Detach" gives "detach".
            switch (this.ValidateAction(argument.Action))
            {
                case "attach":
                    {
                        result.ActionCode = AttachAction.Attach;
                        result.Content = this.ValidateContent(argument.Content);
                        // An explicit content key takes precedence; otherwise the key is the hash
                        // of the content.
                        result.ContentKey = argument.ContentKey ?? result.Content.ToSHA256();
                        result.AccessControl = ValidateAccessControl(argument);
                    }
                    break;
                case "detach":
                    {
                        result.ActionCode = AttachAction.Detach;
                        // Detach has no content to hash, so a missing key throws E4448-05.
                        result.ContentKey = this.ValidateKey(argument.ContentKey);
                    }
                    break;
                default:
                    throw new ArgumentException("E4448-04: publication action " + argument.Action.Quote() + " was not supported.");
            }
            return result;
        }
        private byte[] ValidateKey(byte[]? argument)
        {
            return argument ?? throw new ArgumentException("E4448-05: binary key required.");
        }

        /// <summary>
        /// Entries come in reader, writer, owner order; a name that appears in several lists gets
        /// one entry per privilege.
        /// </summary>
        private AttachmentAccessControl ValidateAccessControl( PublicationWriteParameters argument)
        {
            AttachmentAccessControl result = new AttachmentAccessControl()
            {
                Entries = new List<AccessControlEntry>()
            };
            result.Entries.AddRange(this.ConvertAccessControlEntries(argument.Readers, AccessPrivilege.Read));
            result.Entries.AddRange(this.ConvertAccessControlEntries(argument.Writers, AccessPrivilege.Write));
            result.Entries.AddRange(this.ConvertAccessControlEntries(argument.Owners, AccessPrivilege.Owner));

            return result;
        }

        /// <summary>
        /// Yields one entry per name with the given privilege; AddRange enumerates it at once.
        /// </summary>
        private IEnumerable<AccessControlEntry> ConvertAccessControlEntries(IEnumerable<string> names, AccessPrivilege privilege)
        {   
            // when names is null, we need 'yield break'
            if (names != null)
            {
                foreach (string name in names)
                {
                    yield return new AccessControlEntry()
                    {
                        Privilege = privilege,
                        UserName = name
                    };
                }
            }
        }
        private byte[] ValidateContent(byte[]? content)
        {
            return content;
        }
        private string ValidateAction(string? action)
        {
            return (action ?? "attach").ToLower();
        }
    }
}
