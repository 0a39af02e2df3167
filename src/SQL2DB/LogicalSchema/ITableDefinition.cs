/*
 * Table as a schema object: its column definitions, its indexes including the primary key, its
 * identity and image-data flags, and its qualified name. It can look up one column or several by
 * object-typed names.
 */
using SQL2DB.PhysicalSchema;
using System.Collections.Generic;

namespace SQL2DB.LogicalSchema
{     
	public interface ITableDefinition : ICatalogSchemaObject
	{
       
        public IEnumerable<IColumnDefinition>     Columns 
        {
            get;
        }

        public bool                ForAlter
        {
            get;
        }

        public int                 IdentityColumnID
        {
            get;
        }

        public IEnumerable<IConstraint>           Indexes
        {
            get;
        }

        public bool                HasIdentity
        {
            get;
        }

        public bool                HasImageData
        {
            get;
        }

        public IConstraint                        PrimaryKey
        {
            get;
        }

        public string                QualifiedName
        {
            get;
        }

        public IColumnDefinition GetColumn(object name);
        
        
        /// <summary>
        /// GetColumns takes a sequence of names and yields column definitions, the batch form of
        /// GetColumn.
        /// </summary>
        public IEnumerable<IColumnDefinition> GetColumns(IEnumerable<object> names);
        
        /// <summary>
        /// Number of an index of the table (as in Indexes): 0 for the primary key, unique keys from 1.
        /// </summary>
        public int IndexOf(object c);
	}
}
