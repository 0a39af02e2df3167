/*
 * Checks message parameters before use, returning the same object when it is non-null and has a
 * sender with an address.
 */
using System;
using Common;

namespace Communication.Client.SMTP.Implementation
{
    public abstract class SmtpClient06Validation : SmtpClient04Parameters
    {
        #region protected-methods-backup*

        /// <summary>
        /// A null argument throws ArgumentNullException; a missing sender or sender address throws
        /// ArgumentException.
        /// </summary>
        protected SmtpMessageParameters ValidateMessageParameters(SmtpMessageParameters parameters)
            {
            parameters = parameters ?? throw new ArgumentNullException();

            if (parameters.Sender == null || parameters.Sender.Address == null)
                throw new ArgumentException($"E2204-27: SMTP client sender address required.");

            return parameters;
            }
        #endregion
        }
    }
