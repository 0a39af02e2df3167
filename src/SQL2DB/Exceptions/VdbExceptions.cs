/*
 * Status-carrying exceptions for virtual machine work: undefined functions, raised statement
 * errors, parameter errors and null record fields.
 */
using System;
using Common;
using SQL2DB.Interop;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.Exceptions
{
    /// <summary>
    /// Plain exception with no status; the function name appears quoted in the message.
    /// </summary>
    public class UndefinedFunctionNameException : Exception
    {
        public UndefinedFunctionNameException(string fname) : base("E2138-07: function " + fname.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " is undefined.")
        {
        }
    }

    [Serializable]
    public class RaiseErrorException : StatusException
    {
        /// <summary>
        /// The status appears in the text via its enum ToString, and StatusException may then add
        /// the SQL-number prefix.
        /// </summary>
        public RaiseErrorException(DB_STATUS status) : base(status, "E4735-13: database statement error (" + status + ").")
        {
        }
    }

    /// <summary>
    /// Base for virtual machine errors; it requires both a status and a message.
    /// </summary>
    public abstract class VdbException : StatusException
    {
        public VdbException(DB_STATUS status, string message) : base(status, message)
        {
        }
    }

    public class VdbParameterException : VdbException
    {
        public VdbParameterException(DB_STATUS status, string message) : base(status, message)
        {
        }
    }

    [Serializable]
    public class RecordFieldNullException : ClientException
    {
        /// <summary>
        /// Always uses E_RECORD_FIELD_NULL as its status.
        /// </summary>
        public RecordFieldNullException(string message) : base(DB_STATUS.E_RECORD_FIELD_NULL, message)
        {
        }
    }
}
