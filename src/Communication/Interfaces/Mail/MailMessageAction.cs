/*
 * Message actions applied during a search. The flag actions hold one MailMessageFlags value, and
 * the set and clear subclasses differ only in their type.
 */
using Common;

namespace Communication.Interfaces.Mail
{
    public abstract class MailMessageAction
    {
        /// <summary>
        /// The constructor is protected, so only subclasses can create actions.
        /// </summary>
        protected MailMessageAction()
        {
        }
    }

    public abstract class MailFlagsMessageAction : MailMessageAction
    {
        public readonly MailMessageFlags Argument;

        public MailFlagsMessageAction(MailMessageFlags argument)
        {
            Argument = argument;
        }
    }

    public class MailSetFlagsMessageAction : MailFlagsMessageAction
    {
        public MailSetFlagsMessageAction(MailMessageFlags argument) : base(argument)
        {
        }
    }

    public class MailClearFlagsMessageAction : MailFlagsMessageAction
    {
        public MailClearFlagsMessageAction(MailMessageFlags argument) : base(argument)
        {
        }
    }
}
