/*
 * Inputs for creating a mail message: origin, direction flag, message key, timestamp and untyped
 * user storage.
 */
using System;
using Common;

namespace Communication.Interfaces
{
    public class MailMessageCreateParameters
    {
        public object Origin;

        public bool IsReceiving;

        public string MessageKey;

        public DateTime TimeStamp;

        public object UserStorage;
    }
}
