/*
 * Converts an exception into an MIErrorInfo tree holding its message, stack trace and type name,
 * with inner errors converted recursively. An AggregateException contributes all of its inner
 * exceptions, and any other exception contributes its single InnerException. Null entries are
 * dropped, and InnerErrors stays null when none remain.
 */
using System;
using Common;
using MIF.Data;
using System.Collections;
using System.Collections.Generic;
using System.Linq;


namespace MIF.Converters
{
	public static class MIErrorConverter
	{
		public static MIErrorInfo GetErrorInfo(Exception error)
		{
			var errorinfo = new MIErrorInfo();

			errorinfo.Message    = error.Message;
			errorinfo.StackTrace = error.StackTrace;
			errorinfo.TypeName   = error.GetType().Name;

			IEnumerable<Exception?>? inner;

			if (error is AggregateException ae)
			{
				inner = ae.InnerExceptions;
			}
			else
			{
				inner = new[] {error.InnerException};
			}

			inner = inner.OfType<Exception>();

			if (inner.Any())
			{
				errorinfo.InnerErrors = inner.Select(GetErrorInfo).ToList();
			}

			return errorinfo;
		}
	}
}
