/*
 * Identifies which parts of a mail message a request asks for, each kind carrying a textual Name
 * such as FLAGS, UID or a bracketed section. Equality and hashing use only Name, so identifiers
 * can key a HashSet and repeated requests collapse into one. Part identifiers build their Name
 * from a kind identifier plus a section, and a partial specifier can narrow the result to an
 * offset and length.
 */
using System;
using System.Collections.Generic;
using Common;

namespace Communication.Interfaces.Mail
{
    public abstract class MailElementIdentifier
    {
        public readonly string Name;

        public MailElementPartialSpecifier Partial;

        public MailElementIdentifier(string name)
        {
            // A null name is rejected here, which lets Equals and GetHashCode skip null checks.
            Name = name ?? throw new ArgumentNullException();
        }

        /// <summary>
        /// Compares Name only: the concrete type and Partial are ignored, so a
        /// MailBodyElementIdentifier named "UID" equals a MailUIDElementIdentifier.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is MailElementIdentifier && ((MailElementIdentifier)obj).Name == Name;
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }
    }

    public abstract class MailElementPartIdentifier : MailElementIdentifier
    {
        public MailElementPartIdentifier(string name) : base(name)
        {
        }
    }

    public class MailIndexElementIdentifier : MailElementIdentifier
    {
        public MailIndexElementIdentifier(string name) : base(name)
        {
        }
    }

    public class MailFlagsElementIdentifier : MailElementIdentifier
    {
        public MailFlagsElementIdentifier() : base("FLAGS")
        {
        }
    }

    public class MailUIDElementIdentifier : MailElementIdentifier
    {
        public MailUIDElementIdentifier() : base("UID")
        {
        }
    }

    public class MailRfc822SizeElementIdentifier : MailElementIdentifier
    {
        public MailRfc822SizeElementIdentifier() : base("RFC822.SIZE")
        {
        }
    }

    public class MailBodyElementIdentifier : MailElementIdentifier
    {
        public MailBodyElementIdentifier(string name) : base(name)
        {
        }
    }

    public class MailBodyPartElementIdentifier : MailElementIdentifier
    {
        public MailElementPartIdentifier Part;

        public MailBodyPartElementIdentifier(string name) : base(name)
        {
        }
    }

    public class MailHeadersPartIdentifier : MailElementPartIdentifier
    {
        public readonly HashSet<string> HeaderNames;

        /// <summary>
        /// Name is made of the kind's Name, "[", name, " (", the header names joined by
        /// ToSeparatorList with a space, and ")]". The names sequence is enumerated twice, once for
        /// Name and once for the set.
        /// </summary>
        public MailHeadersPartIdentifier(MailElementIdentifier kind, string name, IEnumerable<string> names)
            : base(kind.Name + "[" + name + " ("+names.ToSeparatorList(" ")+")]")
        {
            HeaderNames = new HashSet<string>(names);
        }
    }

    public class MailTextElementIdentifier : MailElementPartIdentifier
    {
        /// <summary>
        /// With a kind named "BODY" and the name "TEXT", Name becomes "BODY[TEXT]".
        /// </summary>
        public MailTextElementIdentifier(MailElementIdentifier kind, string name) : base(kind.Name + "[" + name + "]")
        {
        }
    }

    public class MailInternalDateIdentifier : MailElementPartIdentifier
    {
        public MailInternalDateIdentifier() : base("INTERNALDATE")
        {
        }
    }

    public class MailElementPartialSpecifier
    {
        public readonly int Offset;

        public readonly int Length;

        public MailElementPartialSpecifier(int offset, int length)
        {
            Offset = offset;

            Length = length;
        }
    }
}
