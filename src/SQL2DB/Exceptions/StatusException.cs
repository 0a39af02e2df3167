/*
 * Base exception that pairs a DB_STATUS with a message, prefixing low status codes with an
 * SQL-numbered tag.
 */
using System;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.Exceptions
{
    public abstract class StatusException : Exception
    {
        public DB_STATUS Status { get; }

        /// <summary>
        /// When message is null the inner exception's message is used instead.
        /// </summary>
        public StatusException(DB_STATUS status, string message, Exception inner = null) : base(BuildMessage(status, message ?? inner?.Message), inner)
        {
            Status = status;
        }

        /// <summary>
        /// Statuses of 600 and above keep the message unchanged; lower ones get a zero-padded
        /// prefix, e.g. status 7 with text "x" gives "E2468-18: SQL-007: x".
        /// </summary>
        private static string BuildMessage(DB_STATUS status, string message)
        {
            if ((int)status >= 600)
                return message;

            // SQL: E2468-18: SQL-190: message
            return "E2468-18: SQL-" + ((int)status).ToString("000") + ": " + message;
        }
    }
}
