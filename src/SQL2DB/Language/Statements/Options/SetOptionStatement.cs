using SQL2DB.Language.Statements.Abstract;
using SQL2DB.Op.Options;

namespace SQL2DB.Language.Statements.Options
{
	/// <summary>
	/// Sets a option in the engine options list.
	/// </summary>
	class SetOptionStatement : Statement
	{
		/// <summary>
		/// Name and value are stored as raw text and passed unchanged when emitted.
		/// </summary>
		protected string Name { get; }
		protected string Value { get; }

		public SetOptionStatement(string name, string value)
		{
			Name = name;
			Value = value;
		}

		public override void Emit(StatementContext context)
		{
			context.Emit(OptionSet.Create(Name, Value));
		}
	}
}
