/*
 * Describes which mailbox entries a request targets, as a predicate over IMailBoxEntry. It can
 * match all entries, one index, an inclusive index span, a URI, or a union of these built by
 * Combine.
 */
using System;
using System.Linq;

namespace Communication.Interfaces.Mail
{
    public abstract class MailMessageRange
    {
        /// <summary>
        /// A null left returns right as it is. Folding ranges from a null start therefore yields
        /// the first range itself, not a composite of one.
        /// </summary>
        public static MailMessageRange Combine(MailMessageRange left, MailMessageRange right)
        {
            if (left == null)
                return right;
            return new MailCompositeMessageRange(left, right);
        }

        public abstract bool Contains(IMailBoxEntry entry);
    }

    public class MailCompositeMessageRange : MailMessageRange
    {
        public readonly MailMessageRange[] Ranges;

        public MailCompositeMessageRange(MailMessageRange left, MailMessageRange right)
        {
            // Flattens a composite on the left but not on the right. Combining A with B and then
            // with C gives Ranges [A, B, C].
            Ranges = ((left as MailCompositeMessageRange)?.Ranges ?? new[] {left}).Concat(new[] {right}).ToArray();
        }

        public override bool Contains(IMailBoxEntry entry)
        {
            return Ranges.Any(r => r.Contains(entry));
        }
    }

    public sealed class MailAllMessageRange : MailMessageRange
    {
        public override bool Contains(IMailBoxEntry entry)
        {
            return true;
        }
    }

    public class MailSingleMessageRange : MailMessageRange
    {
        public int Index;

        public MailSingleMessageRange(int index)
        {
            Index = index;
        }

        public override bool Contains(IMailBoxEntry entry)
        {
            return Index == entry.Index;
        }
    }

    public class MailMessageURIRange : MailMessageRange
    {
        public readonly string URI;

        public MailMessageURIRange(string uri)
        {
            URI = uri;
        }

        public override bool Contains(IMailBoxEntry entry)
        {
            return IsCorrespondingEntry(entry);
        }

        /// <summary>
        /// Matches either the entry's own URI or, when a message is attached, that message's
        /// MessageURI.
        /// </summary>
        private bool IsCorrespondingEntry(IMailBoxEntry entry)
        {
            if (entry.URI == URI)
                return true;

            IMailMessage message = entry.Message;

            if (message != null && message.MessageURI == URI)
                return true;

            return false;
        }
    }

    public class MailExtentMessageRange : MailMessageRange
    {
        public int? LowerBound;

        public int? UpperBound;

        /// <summary>
        /// Both bounds are inclusive and a missing bound is open. With LowerBound 3 and UpperBound
        /// 5, indexes 3, 4 and 5 match; with no UpperBound, any index from 3 upward matches.
        /// </summary>
        public override bool Contains(IMailBoxEntry entry)
        {
            if (LowerBound.HasValue && LowerBound.Value > entry.Index)
                return false;

            if (!UpperBound.HasValue)
                return true;

            return UpperBound.Value >= entry.Index;
        }
    }
}
