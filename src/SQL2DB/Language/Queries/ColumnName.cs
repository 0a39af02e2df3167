/*
 * A column name carrying a sort order that matches other names case-insensitively, plus a list
 * type for the column lists of source definitions, indexes and constraints.
 */
using System.Collections.Generic;

using SQL2DB.LogicalSchema;

namespace SQL2DB.Language.Queries
{
    internal class ColumnName : NamedObject, IColumnName
    {
        public SortOrder Order { get; set; }

        public ColumnName(string name) : base(name) {}

        public bool MatchName(string name)
        {
            // Passing true ignores case, so "Id" and "ID" match.
            return string.Compare(name, this.Name, true) == 0;
        }
    }

    /// <summary>
    /// Used for column list in source definition, index and constraint.
    /// </summary>
    internal class ColumnNameList : List<IColumnName>
    {
        public ColumnNameList()
        {
        }

        public ColumnNameList(IEnumerable<IColumnName> names)
            : base(names)
        {
        }
    }
}
