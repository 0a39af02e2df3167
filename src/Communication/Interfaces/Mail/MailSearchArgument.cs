/*
 * Gathers a mailbox search: the element kinds to return, the actions to apply, the folder,
 * criteria and range, and whether UIDs are wanted. FolderPath defaults to INBOX.
 */
using System.Collections.Generic;

namespace Communication.Interfaces.Mail
{
    public class MailSearchArgument
    {
        public HashSet<MailElementIdentifier> KindsRequested = new HashSet<MailElementIdentifier>();

        public List<MailMessageAction> Actions = new List<MailMessageAction>();

        public object FolderPath;

        public MailSearchCriteria Criteria;

        public MailMessageRange Range;

        public bool WantUID;

        public MailSearchArgument()
        {
            FolderPath = MailBoxFolderName.INBOX;
        }

        public MailSearchArgument Clone()
        {
            // MemberwiseClone is shallow. The clone shares KindsRequested and Actions with the
            // original, so WithAction on either one adds to both.
            return (MailSearchArgument)MemberwiseClone();
        }

        public MailSearchArgument WithAction(MailMessageAction action)
        {
            Actions.Add(action);

            return this;
        }
    }
}
