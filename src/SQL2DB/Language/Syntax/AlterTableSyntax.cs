/*
 * Parses an ALTER TABLE request into a Table flagged ForAlter. It reads the schema object number,
 * then the qualified name, then any number of ADD clauses, each holding comma-separated column
 * definitions.
 */
using SQL2DB.DataTypes;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Schemas;
using SQL2DB.Parser;
using SQL2DB.PhysicalSchema;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Syntax
{
    class AlterTableSyntax : ISQLSyntax
    {
        #region Public Methods

        public object Parse(ISQLParserContext reader)
        {

            int objectid = reader.ParseSchemaObjectNumber();
            Table result = new Table(reader.ParseQualifiedName(), objectid);
            result.ForAlter = true;
            // ADD may repeat. With no ADD at all, the table is returned with no added columns.
            while (reader.Read<ADD>())
            {
                do
                {
                    result.AddObject(ColumnDefinitionSyntax.Parse(reader));
                } while (reader.Read<Comma>());
            }
            return result;
        }
        #endregion
    }
}
