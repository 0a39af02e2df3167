/*
 * Ends the inheritance chain and adds no members of its own.
 */
using Common;

namespace Communication.Client.SMTP.Implementation
{
    public abstract class SmtpClient0Z : SmtpClient06Validation
    {
        }
    }
