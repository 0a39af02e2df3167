/*
 * Provides extension helpers on MIResult for summary text, for attaching an exception's summary as
 * the error message, and for collecting records of type T. A null error leaves the result
 * unchanged. ExtractRecords takes the items of type T from this result's record sets, then
 * recursively from nested results, skipping null item lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIF.Data;
using MIF.Reader;
using Common;


namespace MIF.Extensions
{
	public static class MIResultExtensions
	{
		public static string ToSummaryString(this MIResult result)
		{
			return MIResultReader.ToSummaryString(result);
		}

		public static MIResult WithException(this MIResult result, Exception error)
		{
			if (error != null)
			{
				error  = error.PruneToSignificant();
				result = result.WithErrorMessage(error.ToSummaryString());
			}

			return result;
		}

		public static IEnumerable<T> ExtractRecords<T>(this MIResult argument)
		{
			var result = Enumerable.Empty<T>();

			if (argument.RecordSets != null)
			{
				result = argument.RecordSets
								 .Where (rs => rs.Items != null)
								 .SelectMany(rs => rs.Items?.OfType<T>());
			}

			if (argument.Results != null)
			{
				result = result.Concat(argument.Results.SelectMany(r => r.ExtractRecords<T>()));
			}

			return result;
		}
	}
}
