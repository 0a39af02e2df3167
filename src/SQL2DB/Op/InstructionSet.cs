/*
 * Supplies a fixed, ordered list of six instruction types through Common.ITypeSet. Each call to
 * GetTypes yields them lazily: three from Statements and one each from Schema, Errors and Catalog.
 */
using System;
using System.Collections.Generic;

namespace SQL2DB.Op
{
    internal class InstructionSet : Common.ITypeSet
    {
        public IEnumerable<Type> GetTypes()
        {
            yield return typeof(Statements.TraceControl);
            yield return typeof(Statements.StatementCompleted);
            yield return typeof(Schema.SchemaData);
            yield return typeof(Errors.RaiseError);
            yield return typeof(Catalog.CatalogOpen);
            yield return typeof(Statements.Warning);
        }
    }
}
