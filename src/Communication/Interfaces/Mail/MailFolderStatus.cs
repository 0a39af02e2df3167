/*
 * A status snapshot of one mail folder: its path, message count, flags and next UID.
 */
using System;
using Common;

namespace Communication.Interfaces.Mail
{
    public class MailFolderStatus
    {
        public string Path;

        public int MessageCount;

        public MailFolderFlags Flags;

        public int UIDNext;
    }
}
