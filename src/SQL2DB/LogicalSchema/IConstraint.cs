/*
 * Index or key on a table: its Name, IndexNumber and owning table, the ordered Columns list, the
 * LeafColumns sequence, and record layouts for the leaf and non-leaf levels.
 */
using System.Collections.Generic;
using SQL2DB.LogicalSchema;

namespace SQL2DB.LogicalSchema
{
    public interface IConstraint
    {
        public string Name
        {
            get;
        }

        public int IndexNumber
        {
            get;
        }

        public ITableDefinition Table
        {
            get;
        }
        
        public IReadOnlyList<IColumnName> Columns
        {
            get;
        }        
        
        public IEnumerable<IColumnName> LeafColumns
        {
            get;
        }
        
        /// <summary>
        /// LeafRecord and NonLeafRecord have setters, so these layouts can be attached after the
        /// constraint object exists.
        /// </summary>
        public IRecordLayout LeafRecord
        {
            get;set;
        }

        public IRecordLayout NonLeafRecord
        {
            get;set;
        }
    }
}
