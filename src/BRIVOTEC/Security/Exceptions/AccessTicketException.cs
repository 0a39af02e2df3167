using System;

namespace BRIVOTEC.Security.Exceptions
{
    /// <summary>Exceptions raised by code in the Security. namespaces and child namespaces.</summary>
    public class AccessTicketException : Exception
    {
		/// <summary>
		/// Exception constructor.
		/// </summary>
		/// <param name="message">Exception message.</param>
		/// <param name="inner">Inner exception.</param>
		public AccessTicketException(string message, Exception inner = null) : base(message, inner) { }
    }
}
