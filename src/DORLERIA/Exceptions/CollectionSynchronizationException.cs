/*
 * AggregateException subtype, so handlers for aggregates also catch it; its second constructor
 * wraps exactly one inner exception with a message.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class CollectionSynchronizationException : AggregateException
	{
		public CollectionSynchronizationException() { }

		public CollectionSynchronizationException(string message, Exception innerException) : base(message, innerException) { }
	}
}
