/*
 * AggregateException subtype whose only constructor takes a message and a sequence of inner
 * exceptions.
 */
using System;
using System.Collections.Generic;

namespace DORLERIA.Exceptions
{
	public class RepositoryTransferException : AggregateException
	{
		public RepositoryTransferException(string message, IEnumerable<Exception> inner) : base(message, inner) { }
	}
}
