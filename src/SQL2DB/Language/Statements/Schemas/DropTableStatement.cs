/*
 * Drops a table in two steps. Validate resolves TableName to a table definition through the
 * resolution context, and Emit passes that definition to a SchemaDropTable operation. Validate
 * therefore has to run before Emit, or Table is still null.
 */
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Schema;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Statements.Schemas
{
	class DropTableStatement : Statement
	{
		public IQualifiedName TableName { get; }
		public ITableDefinition? Table { get; private set; }
		public DropTableStatement(IQualifiedName name)
		{
			TableName = name;
		}

		public override void Validate(ISQLResolutionContext nc)
		{
			base.Validate(nc);
			Table = nc.GetTable(TableName);
		}

		public override void Emit(StatementContext context)
		{
			context.Emit(new SchemaDropTable(Table));
		}
	}	
}
