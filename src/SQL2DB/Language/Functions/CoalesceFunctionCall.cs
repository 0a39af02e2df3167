using System.Linq;
using SQL2DB.Diagnostics;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;
namespace SQL2DB.Language.Functions
{
	//--------------------
	//-- CoalesceFunctionCall
	//--------------------

	internal class CoalesceFunctionCall : FunctionCall
	{
		public CoalesceFunctionCall(ValueList arguments = null) : base(FunctionIdentifier.COALESCE, arguments)
		{
			// Base constructor runs first, so Arguments is expected to be non-null even when none
			// are passed.
			RuntimeChecking.Check(0 < Arguments.Count, "E4196-10: arguments required.");
		}

		/// <summary>
		/// Result type is that of the first argument with a type (a NULL has none).
		/// </summary>
		protected override IDataType GetReturnType() => (from c in Arguments select c.BucketDataType).FirstOrDefault(t => !t.IsUndefined) ?? Arguments[0].BucketDataType;
	}
}
