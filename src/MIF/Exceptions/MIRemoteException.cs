/*
 * Aggregates several inner exceptions under one message; MIErrorConverter expands every one of
 * them.
 */
using System;
using System.Collections.Generic;

namespace MIF.Exceptions
{
	public class MIRemoteException : AggregateException
	{
		public MIRemoteException(string message, IEnumerable<Exception> inner) : base(message, inner)
		{
		}
	}
}
