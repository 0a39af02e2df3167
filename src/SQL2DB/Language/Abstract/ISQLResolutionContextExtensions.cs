using SQL2DB.Interfaces;
using SQL2DB.LogicalSchema;
using SQL2DB.QueryPlanning;
using System;

namespace SQL2DB.Language.Abstract
{
	/// <summary>
	/// Resolution helpers that cast the context to a narrower capability interface and throw
	/// NotSupportedException when it does not implement it.
	/// </summary>
	internal static class ISQLResolutionContextExtensions
	{
		/// <summary>
		/// Resolve each bucket inside the provided parameter.
		/// </summary>
		public static object Validate(this ISQLResolutionContext nc, object argument)
		{
			{ var item = argument as ISQLResolutionItem; if (item != null) return item.Validate(nc); }
			{ var item = argument as ISQLResolutionElement; if (item != null) item.Validate(nc); }
			return argument;
		}

		public static Bucket ValidateBucket(this ISQLResolutionContext nc, Bucket argument)
		{
			var result = nc.Validate(argument) as Bucket;
			// Fails when validation yields null or an object that is not a Bucket.
			return result ?? throw new InvalidOperationException("E4204-10: expected [Bucket] result.");
		}

		/// <summary>
		/// Find a column matching the provided name.
		/// </summary>
		public static IColumn GetColumn(this ISQLResolutionContext nc, object argument)
		{
			var context = nc as ISQLColumnResolutionContext;
			if (context != null) return context.GetColumn(argument);
			throw new NotSupportedException();
		}

		/// <summary>
		/// Find a table matching the provided name.
		/// </summary>
		public static ITableDefinition GetTable(this ISQLResolutionContext nc, object argument)
		{
			var context = nc as ISQLTableResolutionContext;
			if (context != null) return context.GetTable(argument);
			throw new NotSupportedException("E4414-22: cannot resolve table in [" + nc + "].");
		}

		/// <summary>
		/// Find a column definition matching the provided name.
		/// </summary>
		public static IColumnDefinition GetColumnDefinition(this ISQLResolutionContext nc, object argument)
		{
			// Query columns are unwrapped to their definition; the final cast throws if the result
			// is neither kind.
			var result = nc.GetColumn(argument);
			var query = result as IQueryColumn;
			if (query != null)
				result = query.Definition;
			return (IColumnDefinition)result;
		}

		/// <summary>
		/// Find an alias table matching the provided name.
		/// </summary>
		public static ITableAlias GetAlias(this ISQLResolutionContext nc, object argument)
		{
			var context = nc as ISQLAliasResolutionContext;
			if (context != null) return context.GetAlias(argument);
			throw new NotSupportedException();
		}

		/// <summary>
		/// Get a schema matching the provided name.
		/// </summary>
		public static ISchema GetSchema(this ISQLResolutionContext nc, string schemaname)
		{
			var context = nc as ISQLSchemaResolutionContext;
			if (context != null) return context.GetSchema(schemaname);
			throw new NotSupportedException();
		}

		/// <summary>
		/// Get a procedure matching the provided name.
		/// </summary>
		public static IProcedure	GetProcedure(this ISQLResolutionContext nc, string procname)
		{
            var context = nc as ISQLProcedureResolutionContext;
            if (context != null) return context.GetProcedure(procname);
            throw new NotSupportedException("E4413-20: context [" + nc + "] does not support procedure resolution.");
        }

		/// <summary>
		/// Get the procedure the context belongs to.
		/// </summary>
		public static IProcedure GetProcedure(this ISQLResolutionContext nc)
		{
			return nc.GetProcedure(null);
		}
	}
}
