/*
 * Builds the leaf column list of a unique constraint: its own columns first, then each primary key
 * column that the constraint does not already name.
 */
using SQL2DB.Interfaces;
using SQL2DB.LogicalSchema;
using System.Collections.Generic;
using System.Linq;

namespace SQL2DB.Language.Constraints
{
	/// <summary>
	/// Represents the UNIQUE constraint in a table.
	/// </summary>
	internal class UniqueKeyConstraint
		: Constraint
	{
		public UniqueKeyConstraint(string name)
			: base(name)
		{ }

		public override IEnumerable<IColumnName> LeafColumns
		{
			get
			{
				var list = this.Columns;
				var primarykey = this.Table.PrimaryKey.Columns.ToList();
				foreach(var k in list)
					primarykey.RemoveAll(p => p.MatchName(k.Name));
				// For example, a unique constraint on (B) in a table whose primary key is (A, B)
				// yields B, then A.
				return list.Concat(primarykey);
			}
		}

	}

}
