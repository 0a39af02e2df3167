/*
 * Turns an exception into an ErrorInfo tree by recursion: each node keeps the message and the full
 * type name, and its child nodes come from the inner exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using QUASADEX.Commands.Errors;

namespace QUASADEX.Converter
{
	public static class ErrorInfoBasicConverter
	{
		public static ErrorInfo GetErrorInfo(this Exception ex)
		{
			if (ex == null)
			{
				return null;
			}
			else if (ex is System.Reflection.TargetInvocationException && ex.InnerException != null)
			{
				return GetErrorInfo(ex.InnerException);
			}

			var einfo = new ExceptionErrorInfo();
			einfo.Message = ex.Message;
			einfo.TypeName = ex.GetType().FullName;
			var list = new List<ErrorInfo>();
			var aggEx = ex as AggregateException;
			// An aggregate contributes every inner exception, so an aggregate of two gives two
			// children; any other exception contributes at most its single InnerException.
			if (aggEx != null)
			{
				list.AddRange(aggEx.InnerExceptions.Select(e => GetErrorInfo(e)).ToArray());
			}
			else if (ex.InnerException != null)
			{
				list.AddRange(new[] { GetErrorInfo(ex.InnerException) });
			}

			// With no inner exceptions, Errors is an empty array rather than null.
			einfo.Errors = list.ToArray();

			return einfo;
		}
	}
}
