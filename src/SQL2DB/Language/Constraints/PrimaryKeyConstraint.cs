using SQL2DB.Interfaces;
using SQL2DB.LogicalSchema;
using SQL2DB.Tokens;
using System.Collections.Generic;
using System.Linq;

namespace SQL2DB.Language.Constraints
{
	/// <summary>
	/// Represents a primary key constraint.
	/// </summary>
	internal class PrimaryKeyConstraint
		: Constraint
	{
		public PrimaryKeyConstraint(string name)
			: base(name)
		{ }

		/// <summary>
		/// Yields one name for every table column in table order, using the constraint's own name
		/// object when it matches and a new ColumnName otherwise.
		/// </summary>
		public override IEnumerable<IColumnName> LeafColumns
		{
            get
            {
                return Table.Columns.Select(c => Columns.Where(n => n.MatchName(c.Name)).FirstOrDefault() ?? new Queries.ColumnName(c.Name));
            }
        }
	}

	/// <summary>
	/// Represents the target referenced by a foreign key constraint.
	/// </summary>
	internal class ReferenceKey
	{
		public IQualifiedName TableName
		{
			get;
			set;
		}

		public void AddObject(object argument)
		{
		}
	}
}
