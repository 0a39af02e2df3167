using System.Collections.Generic;
using System.Linq;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Expressions;
using SQL2DB.Language.Queries;
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Flow;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.Language.Functions
{
	//--------------------
	//-- FunctionCall
	//--------------------

	/// <summary>
	/// A call of a built-in function: the arguments are pushed, then Call, or CallVarg with the
	/// result type for the functions from UseCallVar on. The @@ variables are calls of their
	/// _GET_ functions without arguments.
	/// </summary>
	internal class FunctionCall : Bucket, IGenerateCode, IBucketContainer
	{
		public ValueList Arguments { get; }
		public FunctionIdentifier ID { get; }
		public string FunctionName => ID.ToString();

		public FunctionCall(FunctionIdentifier id, ValueList arguments)
		{
			ID = id;
			Arguments = arguments ?? new ValueList();
		}

		IEnumerable<Bucket> IBucketContainer.GetDescendants() => Arguments;

		/// <summary>
		/// CONVERT gives the type named by its first argument; every other function the type its
		/// identifier defines.
		/// </summary>
		protected virtual IDataType GetReturnType()
		{
			if (ID == FunctionIdentifier.CONVERT && Arguments.FirstOrDefault() is DataTypeReference target)
				return target.BucketDataType;
			return ID.GetReturnType();
		}

		protected override bool GetIsConstant() => Arguments.All(a => a.IsConstant);

		/// <summary>
		/// The date parts DATEADD and DATEDIFF name as their first argument, with their length in
		/// DATETIME ticks (month, quarter and year by their mean length).
		/// </summary>
		private static readonly (string Names, long Ticks)[] DateParts =
		{
			("year|yy|yyyy", 315569520000000), ("quarter|qq|q", 78892380000000), ("month|mm|m", 26297460000000),
			("week|wk|ww", 6048000000000), ("day|dd|d|dayofyear|dy|y|weekday|dw", 864000000000), ("hour|hh", 36000000000),
			("minute|mi|n", 600000000), ("second|ss|s", 10000000), ("millisecond|ms", 10000)
		};

		public override void Validate(ISQLResolutionContext nc)
		{
			// the date part is a name, not a column: it goes to the VM as its length in ticks
			if ((ID == FunctionIdentifier.DATEADD || ID == FunctionIdentifier.DATEDIFF) && Arguments.FirstOrDefault() is ColumnReference part
				&& DateParts.FirstOrDefault(p => p.Names.Split('|').Contains(part.Name.ToLowerInvariant())) is { Names: not null } datepart)
				Arguments[0] = new TimeInterval(datepart.Ticks);
			Arguments.Validate(nc);
			SetDataType(GetReturnType());
		}

		public override void AllocateVariables(StatementContext context)
		{
			foreach (var a in Arguments)
				a.AllocateVariables(context);
		}

		public void Emit(StatementContext context)
		{
			foreach (var a in Arguments)
				context.Emit(a);
			if ((int)ID < (int)FunctionIdentifier.UseCallVar)
				context.Emit(new Call(this));
			else
				context.Emit(new CallVarg(this, BucketDataType, Arguments.Count));
		}

		public override void GetReparseableString(IRewriteContext sb)
		{
			if (FunctionName.StartsWith(FunctionCallFactory.BuiltInVariablePrefix))
			{
				sb.Append("@@" + FunctionName.Substring(FunctionCallFactory.BuiltInVariablePrefix.Length));
				return;
			}
			sb.Append(FunctionName + "(");
			Arguments.GetReparseableString(sb);
			sb.Append(")");
		}
	}
}
