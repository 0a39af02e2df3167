/*
 * String constants for three mail header names used to identify and link messages.
 */
using System;

namespace Serialization.MIME
{
    public static class MailHeaderNames
    {
            public const String MessageID = "Message-ID";
            public const String InReplyTo = "In-Reply-To";
            public const String References = "References";
    }
}
