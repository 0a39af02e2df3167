/*
 * Stands for an unnamed query batch as a procedure with a fixed placeholder name and id -1. Schema
 * and catalog objects added to it are wrapped in SchemaModificationStatement, and a CREATE SCHEMA
 * is accepted only while no statement has been added yet.
 */
namespace SQL2DB.Language.Procedures;

using SQL2DB.Language.Abstract;
using SQL2DB.Language.Schemas;
using SQL2DB.LogicalSchema;
using SQL2DB.Language.Statements.Schemas;

/// <summary>
/// Unnamed ad-hoc query
/// </summary>
internal class AdHocQuery
    : Procedure
{
    public override string QualifiedName => "(adhocquery)";
    public ISchema? SchemaResult { get; private set; }

    public AdHocQuery(ISQLResolutionContext nc)
        : base(nc, name: new UnresolvedName("(adhocquery)"), id: -1)
    {
    }

    public override void AddObject(object argument)
    {
        // A schema object is only allowed as the first statement; once anything is in Statements
        // this throws instead of wrapping it.
        if (argument is ISchema schema)
        {
            if (Statements.Any())
            {
                throw new InvalidOperationException($"E4218-06: CREATE SCHEMA must be the first statement.");
            }
            base.AddObject(new SchemaModificationStatement(argument));
        }
        else if (argument is ICatalogSchemaObject)
        {
            // Catalog objects other than a schema are wrapped the same way but may appear at any
            // position.
            base.AddObject(new SchemaModificationStatement(argument));
        }
        else
        {
            // Anything else goes to the base procedure unchanged.
            base.AddObject(argument);
        }
    }
}
