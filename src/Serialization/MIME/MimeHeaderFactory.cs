/*
 * Builds ready-made header objects for outgoing mail: a quoted Message-ID, a Subject, and a
 * Received trace header assembled from optional clauses.
 */
using Common;

using Serialization.MIME.Headers;

using System;
using System.Collections.Generic;

namespace Serialization.MIME
{
    public static class MimeHeaderFactory
    {
        public static MessageIdentificationHeader CreateMailIdentificationHeader(string id)
        {
            return new MessageIdentificationHeader("Message-ID", id.Quote(QuoteFormat.RFC822AddrSpec));
        }

        public static SubjectHeader CreateSubjectHeader(string text)
        {
            return new SubjectHeader(text);
        }

        /// <summary>
        /// Clauses appear in a fixed order: by, from, via, one "with" per entry, id, for, then the
        /// date. Null arguments and a default timestamp are left out. For example, hostname "mx"
        /// and fromhost "a" with no timestamp produce "by mx from a".
        /// </summary>
        public static ReceivedHeader CreateReceivedHeader(string hostname = null, string fromhost = null,
            string via = null, string id = null, string sender = null, DateTime timestamp = default,
            params string[] with)
        {
            List<string> fields = new List<string>();
            if (hostname != null)
            {
                fields.Add("by " + hostname);
            }

            if (fromhost != null)
            {
                fields.Add("from " + fromhost);
            }

            if (via != null)
            {
                fields.Add("via " + via);
            }

            foreach (string k in with)
            {
                fields.Add("with " + k);
            }

            if (id != null)
            {
                fields.Add("id " + id);
            }

            if (sender != null)
            {
                fields.Add("for " + sender);
            }

            // The default DateTime means "no timestamp", so the date clause is left out instead of
            // formatting the minimum date.
            if (timestamp != default(DateTime))
            {
                // The "; " prefix sets the date apart from the clauses before it once the fields
                // are joined with spaces.
                fields.Add("; " + new Rfc822DateTimeConverter().FormatDateTime(timestamp));
            }

            return new ReceivedHeader("Received", fields.ToSeparatorList(" "));
        }
    }
}
