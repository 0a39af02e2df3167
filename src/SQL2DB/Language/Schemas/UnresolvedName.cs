/*
 * A table name as written, with one or two parts. One part is the table name alone; two parts are
 * schema, then table. Zero parts or more than two throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQL2DB.LogicalSchema;

namespace SQL2DB.Language.Schemas
{
    internal class UnresolvedName : IQualifiedName
    {
        public string? SchemaName { get; private set; }

        public string TableName { get; private set; }

        public UnresolvedName(string name)
            : this(new string[] {name})
        {
        }

        public UnresolvedName(IEnumerable<string> names)
        {
            // The sequence is enumerated again by First and Last, so a lazy source is evaluated
            // more than once.
            int count = names.Count();
            if (2 < count)
            {
                throw new ArgumentException("table name does not accept more than two elements.");
            }
            else if (count == 1)
            {
                this.TableName = names.First();
            }
            else if (count == 2)
            {
                // For ["dbo", "Orders"], SchemaName is dbo and TableName is Orders; with one part,
                // SchemaName stays null.
                this.SchemaName = names.First();
                this.TableName = names.Last();
            }
            else
            {
                throw new ArgumentException();
            }
        }

        public override string ToString()
        {
            // Only the table part is shown, even when a schema name is set.
            return "UnresolvedTableName(" + this.TableName + ")";
        }
    }
}
