/*
 * Emits a catalog-mount operation that creates a catalog from a files directory and a catalog
 * name, under the fixed name "default".
 */
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.Op.Catalog;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Statements
{
	class CreateDatabaseStatement : Statement
	{
		public string FilesDirectory { get; set; }

		public string CatalogName { get; set; }

		public override void Emit(StatementContext context)
		{
			context.Emit(CatalogMount.Create(FilesDirectory, CatalogName, "default"));
		}
	}
}
