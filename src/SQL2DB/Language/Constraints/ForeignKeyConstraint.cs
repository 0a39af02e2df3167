using SQL2DB.Interfaces;
using SQL2DB.LogicalSchema;

namespace SQL2DB.Language.Constraints
{
	/// <summary>
	/// Represent a foreign key constraint in a table.
	/// </summary>
	internal class ForeignKeyConstraint
		: Constraint
	{
		/// <summary>
		/// Gets or sets value defining the object that is referenced by this constraint.
		/// </summary>
		public ReferenceKey References;

		/// <summary>
		/// The referenced target is assigned afterwards through References.
		/// </summary>
		public ForeignKeyConstraint(string name)
			: base(name)
		{ }

		/// <summary>
		/// Foreign keys build no index of their own (the table ignores them), so the leaf holds only
		/// the constraint's columns.
		/// </summary>
		public override IEnumerable<IColumnName> LeafColumns => Columns;
	}
}
