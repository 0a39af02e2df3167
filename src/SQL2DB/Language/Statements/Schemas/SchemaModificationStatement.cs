/*
 * Wraps a parsed schema object and maps it to the matching create operation. Validation is
 * delegated to the resolution context. Rewriting goes to the object when it implements
 * ISQLRewriteElement and to the base class otherwise. Emit picks the operation from the object's
 * runtime type.
 */
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Schema;
using SQL2DB.Tokens;
using System;

namespace SQL2DB.Language.Statements.Schemas
{
	/// <summary>
	/// Contains a schema object that implements IExecutable, therefore this statement does not need
	/// and own payload/application logic.
	/// </summary>
	sealed class SchemaModificationStatement : Statement
	{
		public object SchemaObject { get; }
		public SchemaModificationStatement(object sobject)
		{
			SchemaObject = sobject;
		}

		public override void Validate(ISQLResolutionContext nc)
		{
			base.Validate(nc);
			nc.Validate(SchemaObject);
		}

		public override void GetReparseableString(IRewriteContext sb)
		{
			if (SchemaObject is ISQLRewriteElement isre)
			{
				isre.GetReparseableString(sb);
			}
			else
			{
				base.GetReparseableString(sb);
			}
		}
		/// <summary>
		/// The type checks run in the order table definition, procedure, schema, so an object that
		/// implements more than one of these interfaces becomes a table or procedure creation. Any
		/// other object throws NotSupportedException.
		/// </summary>
		public override void Emit(StatementContext context)
		{
			if (SchemaObject is ITableDefinition table)
			{
				context.Emit(new SchemaCreateTable(table));
			}
			else if (SchemaObject is IProcedure proc)
			{
				context.Emit(new SchemaCreateProcedure(proc));
			}
			else if (SchemaObject is ISchema schema)
			{
				context.Emit(new SchemaCreateSchema(schema));
			}
			else
			{
				throw new NotSupportedException("E4195-06: schema modification [" + context + "] was not supported.");
			}
		}
	}
}
