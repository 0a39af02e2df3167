/*
 * A procedure parameter: a Variable that also records its position and an optional default value.
 */
using SQL2DB.LogicalSchema;
namespace SQL2DB.Language.Procedures
{
	//-----------------------------
	//-- Parameter spec
	//-----------------------------

	internal class Parameter : Variable, IParameter
	{
		//-------------
		//-- Properties
		//-------------
		public int ParameterIndex { get; set; }
		/// <summary>
		/// When non-null, the procedure's reparseable CREATE text writes this value after " = ".
		/// </summary>
		public object DefaultValue { get; set; }

		//-------------
		//-- Constructor
		//-------------
		public Parameter(string name, IDataType type) : base(name, type)
		{
		}

		//-------------
		//-- Identity
		//-------------
		public override string ToString() => Name;
	}
}
