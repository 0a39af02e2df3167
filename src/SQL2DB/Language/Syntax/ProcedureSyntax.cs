/*
 * Parses a stored procedure definition: object number, qualified name, an optional comma-separated
 * parameter list, AS, and one body statement. The procedure is bound to the first resolution
 * context on the reader's stack and is pushed with a ProcedureElement while the body is parsed,
 * then popped in finally. Its source text is captured from the statement start to the reader's
 * position after the body. OnProcedureCreated lets subclasses act on the finished procedure.
 */
using System.Linq;
using Common;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.ParserStates;
using SQL2DB.LogicalSchema;
using SQL2DB.Tokens;
using SQL2DB.Language.Procedures;

namespace SQL2DB.Language.Syntax
{
    abstract class ProcedureSyntax : ISQLSyntax
    {
        public object Parse(ISQLParserContext reader)
        {
            int objectNumber = reader.ParseSchemaObjectNumber();
            IQualifiedName name = reader.ParseQualifiedName();
            IStatement statement;
            Parameter parameter;
            Procedure procedure;

            procedure = new StoredProcedure(reader.StackElements.OfType<ISQLResolutionContext>().First(), name, objectNumber);
            procedure.StartPosition = reader.StatementStart.Location;

            // Parameters are read until AS. A parameter not followed by a comma ends the list, and
            // ReadExpect then demands AS.
            while (false == reader.Match(typeof(AS)))
            {
                parameter = ParseParameter(reader);
                procedure.AddParameter(parameter);

                if (reader.Current is Comma)
                    reader.Read();
                else
                    break;
            }

            reader.ReadExpect<AS>();

            try
            {
                reader.Push(new ProcedureElement(), procedure);

                // AS statement
                statement = reader.ParseStatement();
                procedure.AddStatement(statement);
            }
            finally
            {
                reader.Pop();
            }

            procedure.EndPosition = reader.Location;
            procedure.SQLText = reader.GetText(procedure.StartPosition, procedure.EndPosition);
            OnProcedureCreated(procedure);
            return procedure;
        }

        protected virtual void OnProcedureCreated(Procedure procedure)
        {
        }

        /// <summary>
        /// A parameter consists of a variable-or-parameter token, a data type and an optional '='
        /// followed by a default expression.
        /// </summary>
        private Parameter ParseParameter(ISQLParserContext reader)
        {
            var name = reader.ReadExpect<VariableOrParameter>();
            var dataType = DataTypeSyntax.Parse(reader);
            var parameter = new Parameter(name.Value, dataType);
            if (reader.Read<Equality>())
                parameter.DefaultValue = reader.ParseExpression();
            return parameter;
        }
    }
}
