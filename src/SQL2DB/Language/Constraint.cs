/*
 * Abstract base for a named constraint: the parser hands it column names one at a time through
 * AddObject, and it is later attached to exactly one table together with an index number. The leaf
 * columns and the record layouts are supplied by subclasses or set from outside.
 */
using SQL2DB.LogicalSchema;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SQL2DB.Language
{
    internal abstract class Constraint : NamedObject, IConstraint, ISQLContainer, ISQLResolutionElement
    {
        private List<IColumnName> _columns = new List<IColumnName>();

        public abstract IEnumerable<IColumnName> LeafColumns { get; }

        public virtual IReadOnlyList<IColumnName> Columns => _columns;

        public ITableDefinition? Table { get; private set; }

        public IRecordLayout? LeafRecord { get; set; }

        public IRecordLayout? NonLeafRecord { get; set; }

        public int IndexNumber { get; private set; }

        public Constraint(string name) : base(name, null)
        {
        }

        /// <summary>
        /// First throws InvalidOperationException when no column has been added yet, so this needs
        /// at least one column.
        /// </summary>
        public bool MatchFirstColumn(string name) => Columns.First().MatchName(name);

        /// <summary>
        /// This compares names with plain case-sensitive equality, while MatchFirstColumn delegates
        /// to MatchName.
        /// </summary>
        public bool MatchAnyColumn(string name) => Columns.Where(c => c.Name == name).Any();

        public void AddObject(object argument)
        {
            if (argument is IColumnName column)
            {
                _columns.Add(column);
                return;
            }
            // Every argument that is not an IColumnName is rejected, so the column list only ever
            // holds column names.
            throw new ArgumentException();
        }

        public void AddToTable(ITableDefinition table, int indexnumber)
        {
            IndexNumber = indexnumber;
            // A second attachment throws, which keeps Table fixed at the first table it was added
            // to.
            if (Table != null)
                throw new Exception("constraint is already part of a table.");
            Table = table;
        }
    }
}
