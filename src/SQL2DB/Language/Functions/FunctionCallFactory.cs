using System;
using SQL2DB.Exceptions;
using SQL2DB.PhysicalSchema;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Functions
{
	//--------------------
	//-- FunctionCallFactory
	//--------------------

	/// <summary>
	/// Creates the call bucket for a function name the parser has read.
	/// </summary>
	internal static class FunctionCallFactory
	{
		/// <summary>
		/// The function behind the built-in variable @@NAME is _GET_NAME.
		/// </summary>
		public const string BuiltInVariablePrefix = "_GET_";

		public static FunctionCall CreateFunctionCall(FunctionIdentifier id, ValueList arguments)
		{
			if (id == FunctionIdentifier.COALESCE)
				return new CoalesceFunctionCall(arguments);
			return new FunctionCall(id, arguments);
		}

		/// <summary>
		/// @@IDENTITY, @@ROWCOUNT and @@TRANCOUNT (in any case); other names are undefined.
		/// </summary>
		public static FunctionCall CreateBuiltInVariableCall(BuiltInVariable variable)
		{
			var name = BuiltInVariablePrefix + variable.Value.Substring(2);
			if (!Enum.TryParse(name, true, out FunctionIdentifier id) || !Enum.IsDefined(id))
				throw new UndefinedFunctionNameException(variable.Value);
			return new FunctionCall(id, new ValueList());
		}
	}
}
