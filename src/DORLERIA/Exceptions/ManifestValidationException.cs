/*
 * AggregateException subtype carrying either a message alone or a message with a sequence of inner
 * exceptions, so several failures can be reported in one throw.
 */
using System;
using System.Collections.Generic;

namespace DORLERIA.Exceptions
{
	public class ManifestValidationException : AggregateException
	{
		public ManifestValidationException(string message) : base(message) { }

		public ManifestValidationException(string message, IEnumerable<Exception> inners) : base(message, inners) { }
	}
}
