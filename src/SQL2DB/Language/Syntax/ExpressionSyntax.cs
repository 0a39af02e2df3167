/*
 * Recursive-descent parser that turns tokens from an ISQLParserContext into trees of Bucket
 * objects for expressions and conditions. Expressions are parsed in three levels: Parse handles
 * additive operators, ParseTerm multiplicative ones and ParseFactor single operands, so in a + b *
 * c the product b * c is grouped first. Conditions follow the same pattern: ParseCondition splits
 * on OR, ParseANDCondition splits on AND and ParseRelation builds one comparison, so AND binds
 * tighter than OR. Each step consumes the tokens it recognises and stops at the first token that
 * does not continue its construct, which is how callers know where to resume. Subqueries push a
 * parser state onto the reader for the duration of the nested SELECT.
 */
using SQL2DB.Diagnostics;
using SQL2DB.Exceptions;
using SQL2DB.Language.Expressions;
using SQL2DB.Language.DML;
using SQL2DB.Language.Functions;
using SQL2DB.Language.Queries;
using SQL2DB.Language.Relations;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.LogicalSchema.Operators;
using SQL2DB.PhysicalSchema;
using SQL2DB.Interfaces;
using SQL2DB.Tokens;
using SQL2DB.Language.Procedures;
using System;
using Common;

namespace SQL2DB.Language.Syntax
{
    /// <summary>
    /// BNF<br/>
    /// 
    /// <pre>
    /// "Expression":
    /// 
    /// &lt;Expression&gt;           ::= &lt;expression&gt;;
    /// 
    /// &lt;expression&gt;           ::= &lt;term&gt;
    /// 			 |  &lt;expression&gt; "+" &lt;term&gt;
    /// 			 |  &lt;expression&gt; "-" &lt;term&gt;;
    /// 
    /// &lt;term&gt;                 ::= &lt;factor&gt;
    /// 			 |  &lt;term&gt; "*" &lt;factor&gt;
    /// 			 |  &lt;term&gt; "/" &lt;factor&gt;;
    /// 
    /// &lt;factor&gt;               ::= &lt;value&gt;
    /// 			 |  &lt;unary&gt;&lt;value&gt;
    /// 			 |  &lt;nested&gt;&lt;value&gt;;
    /// 
    /// &lt;value&gt;                ::= &lt;constant&gt;
    /// 			 |  &lt;field-name&gt;
    /// 			 |  &lt;column-reference&gt;
    /// 			 |  &lt;parameter&gt;
    /// 			 |  &lt;variable&gt;
    /// 			 |  &lt;function&gt;
    /// 			 |  &lt;NULL&gt;;
    /// 
    /// "Condition":
    /// 
    /// &lt;Condition&gt;            ::=  &lt;relation&gt;
    /// 			 |  "(" &lt;condition&gt; ")"
    /// 			 |  &lt;unary&gt;&lt;relation&gt;
    /// 			 |  &lt;nested&gt;&lt;relation&gt;
    /// 			 |  "NOT" &lt;condition&gt;	// unary
    /// 			 |  &lt;condition&gt; "OR" &lt;condition&gt;
    /// 			 |  &lt;condition&gt; "AND" &lt;condition&gt;;
    /// 
    /// &lt;relation&gt;             ::= &lt;expression&gt; &lt;compare-operator&gt; &lt;expression&gt;
    /// 
    /// &lt;compare-operator&gt;      ::= "<"
    /// 			 |  "<="
    /// 			 |  "="
    /// 			 |  ">="
    /// 			 |  ">";
    /// </pre>
    /// </summary>
    class ExpressionSyntax
    {
        /// <summary>
        /// Parses an additive chain of terms joined by operators of Addition priority. For a + b +
        /// c, the first term a becomes the result unchanged; when b arrives, a and b are wrapped in
        /// a new Expression (a with the identity operator, b with '+'), and c is then appended to
        /// that same Expression. A single term is returned unwrapped rather than inside an
        /// Expression.
        /// </summary>
        public static Bucket Parse(ISQLParserContext reader)
        {
            Bucket term = null;
            Operator op = new IdentityOperator();
            while (true)
            {
                Bucket right = ParseTerm(reader);
                // here, right could be null (example:select fn(var) r.depart depart, b.decr*a.premium fldr, b.incr*a.premium fldi from tvar a, prem b)
                if (term == null)
                    term = right;
                else
                {
                    // Appending to an existing Expression keeps a long chain flat, as one
                    // Expression with n terms rather than nested Expressions.
                    var expression = term as Language.Expressions.Expression;
                    if (expression != null)
                        expression.WithTerm(op, right);
                    else
                        term = new Language.Expressions.Expression().WithTerm(new IdentityOperator(), term).WithTerm(op, right);
                }

                // The loop continues only while the current token is an arithmetic operator of
                // Addition priority. Multiplicative operators were already consumed by ParseTerm,
                // so any other token ends the expression and is left for the caller.
                var aop = reader.Current as IArithmeticOperator;
                if ((aop == null) || (aop.Priority != OperatorPriority.Addition))
                    break;

                // The operator is remembered for the next term, and its token is consumed before
                // that term is parsed.
                op = aop.Op;
                reader.Read();
            }
            return term;
        }

        /// <summary>
        /// Parses OR-separated AND-groups. Each OR that is read folds the group parsed so far into
        /// left. With no OR at all, CreateCondition(null, right) returns the single AND-group
        /// unchanged.
        /// </summary>
        public static Bucket ParseCondition(ISQLParserContext reader)
        {
            Bucket right;
            Bucket left = null;
            while (true)
            {
                right = ParseANDCondition(reader);
                if (false == reader.Read(typeof(OR)))
                    break;

                left = CreateCondition(left, right, new LogicalOROperator());
            }
            // The last group is never followed by OR, so it is merged here after the loop exits;
            // for a OR b OR c, this step adds c.
            left = CreateCondition(left, right, new LogicalOROperator());



            return left;
        }

        /// <summary>
        /// Parses the bracketed argument list after a function-name token that the caller has
        /// already consumed, and builds the call through FunctionCallFactory. For CONVERT the first
        /// argument is a data type rather than a value, so it is parsed separately and seeded into
        /// the parameter list before the remaining values are appended.
        /// </summary>
        public static Bucket ParseFunctionCall(Token identifier, ISQLParserContext reader)
        {
            ValueList parameters = null;
            FunctionIdentifier funcId = QualifiedNameSyntax.ParseFunctionName(identifier.Value);
            // ParseFunctionName yields the enum default when no member name matches, and that
            // value is treated here as an unknown function.
            if (funcId == 0)
                throw new UndefinedFunctionNameException(identifier.Value);

            reader.ReadBracketOpen();
            if (funcId == FunctionIdentifier.CONVERT)
            {
                // Microsoft SQLServer syntax convert(<customized_data_type>, <source_value>[,<conversion_style>])
                DataTypeReference dataType = new DataTypeReference(DataTypeSyntax.Parse(reader));
                parameters = new ValueList(new DataTypeReference[] { dataType });
                // A comma must separate the data type from the source value; the remaining values
                // are then appended to this one-element list.
                reader.ReadExpect<Comma>();
            }

            ValueListSyntax syntax = new ValueListSyntax(true);
            parameters = syntax.Parse(parameters, reader);

            FunctionCall call = FunctionCallFactory.CreateFunctionCall(funcId, parameters);
            reader.ReadBracketClose();
            return call;
        }

        #region private

        /// <summary>
        /// Parses a multiplicative chain of factors the same way Parse handles terms, grouping them
        /// into one Term. For a * b * c, a and b start a new Term and c is added to it. The first
        /// factor is added with a null operator, and a lone factor is returned unwrapped.
        /// </summary>
        private static Bucket ParseTerm(ISQLParserContext reader)
        {
            Bucket expression = null;
            Operator op = new IdentityOperator();
            while (true)
            {
                Bucket right = ParseFactor(reader);
                if (expression == null)
                    expression = right;
                else
                {
                    var term = expression as Language.Expressions.Term;
                    if (term != null)
                        term.Add(right, op);
                    else
                        expression = new Language.Expressions.Term().WithFactor(expression, null).WithFactor(right, op);
                }

                var aop = reader.Current as IArithmeticOperator;
                // Any token that is not an operator of Multiplication priority ends the term, so a
                // '+' is left for Parse to handle at the outer level.
                if ((aop == null) || (aop.Priority != OperatorPriority.Multiplication))
                    break;

                op = aop.Op;
                reader.Read();
            }
            return expression;
        }

        /// <summary>
        /// Parses one operand, choosing the branch from the current token. Match only tests the
        /// token, leaving it for the called parser; Read consumes it when it matches, so those
        /// branches continue after the keyword. COUNT is tested before the general aggregate-name
        /// check. Unary minus and bitwise NOT apply only to the next factor, so -a * b negates a
        /// alone. NOT parses a whole relation and EXISTS parses a bracketed subquery, so these
        /// operands are already relations.
        /// </summary>
        private static Bucket ParseFactor(ISQLParserContext reader)
        {
            Bucket bucket;

            if (reader.Match<Identifier>())
                bucket = QualifiedNameSyntax.ParseColumnReferenceOrFunctionCall(reader);
            else if (reader.Match<VariableOrParameter>())
                bucket = reader.ParseVariableReference();
            else if (reader.Match<QuotedString>())
                bucket = ConstantSyntax.Parse(reader);
            else if (reader.Match<Number>())
                bucket = ConstantSyntax.Parse(reader);
            else if (reader.Match<BinaryValue>())
                bucket = ConstantSyntax.Parse(reader);
            else if (reader.Current is BuiltInVariable bv)
            {
                // The built-in variable token is consumed before the call object is built from it.
                reader.Read();
                bucket = FunctionCallFactory.CreateBuiltInVariableCall(bv);
            }
            else if (reader.Read(typeof(NULL)))
                bucket = new Language.Expressions.Null();
            else if (reader.Read(typeof(EXISTS)))
                bucket = new ExistsRelation(ParseSubQuery(reader, new Language.ParserStates.ExistsSubQuery()));
            else if (reader.Read(typeof(NOT)))
                bucket = new Language.Relations.UnaryRelation(ParseRelation(reader), new LogicalNOTOperator());
            else if (reader.Read(typeof(BitwiseNOT)))
                bucket = new Language.Expressions.Unary(ParseFactor(reader), new BitwiseNOTOperator());
            else if (reader.Read(typeof(COUNT)))
                bucket = ParseCount(reader);
            else if (reader.Match<IAggregateFunctionName>())
                bucket = ParseAggregateFunction(reader);
            else if (reader.Match<BracketOpen>())
                bucket = ParseBracketedExpression(reader);
            else if (reader.Match<CASE>())
                bucket = ParseCase(reader);
            else if (reader.Read(typeof(Minus)))
                bucket = new Language.Expressions.Unary(ParseFactor(reader), new ArithmeticNegationOperator());
            else
                throw new ParserSyntaxErrorException(reader.Location, "E2138-08: expression syntax error near " + reader.Current.Value.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".");

            return bucket;
        }

        /// <summary>
        /// After '(', a SELECT keyword selects a scalar subquery. Anything else is parsed as an
        /// expression and wrapped in BracketedExpression, so the grouping from the brackets is kept
        /// in the tree. Both paths require the closing bracket.
        /// </summary>
        private static Bucket ParseBracketedExpression(ISQLParserContext reader)
        {
            reader.ReadBracketOpen();

            Bucket expression;
            if (reader.Read(typeof(SELECT)))
                expression = ParseBracketedSubQuery(reader);
            else
            {
                expression = reader.ParseExpression();
                expression = new Language.Expressions.BracketedExpression(expression);
            }

            reader.ReadBracketClose();
            return expression;
        }

        private static SubQueryExpression ParseBracketedSubQuery(ISQLParserContext reader)
        {
            // SELECT has already been consumed by ParseBracketedExpression. The result must have
            // exactly one value because the subquery stands where a single value is expected.
            var query = SelectSyntax.Parse(reader, false, true);
            if (query.Values.Count != 1)
                throw new ParserStatusException(reader, DB_STATUS.E_QUERY_INCOMPATIBLE, "E4202-11: subquery must have exactly one result value.");

            return new SubQueryExpression(query);
        }

        /// <summary>
        /// Supports only the searched form, CASE WHEN condition THEN value ... [ELSE value] END.
        /// Each WHEN adds one alternative in source order, ELSE is optional and END is required. A
        /// CASE followed by anything other than WHEN is the simple form, which throws
        /// NotImplementedException.
        /// </summary>
        private static Bucket ParseCase(ISQLParserContext reader)
        {
            reader.Read(typeof(CASE));

            if (reader.Read(typeof(WHEN)))
            {
                SearchedCaseExpression result = new SearchedCaseExpression();
                do
                {
                    var condition = reader.ParseCondition();
                    reader.ReadExpect<THEN>();
                    // THEN values are parsed with Parse, so they are arithmetic expressions, not
                    // conditions.
                    result.AddAlternative(condition, Parse(reader));
                } while (reader.Read(typeof(WHEN)));

                if (reader.Read(typeof(ELSE)))
                    result.AddDefault(Parse(reader));

                reader.ReadExpect<END>();

                return result;
            }
            else
                throw new NotImplementedException("R4205-13: simple CASE is not implemented.");
        }

        // quantified is true in subqueries after "EXISTS" and "IN", as opposite to left-joined subquery
        private static DataQueryStatement ParseSubQuery(ISQLParserContext reader, Language.ParserStates.SubQuery substate, bool quantified = true)
        {
            // Unlike ParseBracketedSubQuery, this method reads the '(' and SELECT itself. The
            // substate is pushed so that SelectSyntax parses in the EXISTS or IN context, and it
            // is popped in finally so the reader's state stack stays balanced even when the nested
            // SELECT throws.
            reader.ReadBracketOpen();
            reader.ReadExpect<SELECT>();
            DataQueryStatement result;
            try
            {
                reader.Push(substate, null);
                result = SelectSyntax.Parse(reader, quantified, false);
            }
            finally
            {
                reader.Pop();
            }

            reader.ReadBracketClose();
            return result;
        }

        /// <summary>
        /// ParseFactor has already consumed COUNT. Only COUNT(*) is accepted here, so the returned
        /// CountFunction carries no argument.
        /// </summary>
        private static Bucket ParseCount(ISQLParserContext reader)
        {
            reader.ReadBracketOpen();
            if (false == reader.Read(typeof(Multiply)))
                throw new Exception("E4199-28: expected '*' for COUNT subquery.");

            reader.ReadBracketClose();

            return new Language.Queries.Aggregates.CountFunction();
        }

        /// <summary>
        /// The aggregate object is created by reflection from the token's AggregateType. That type
        /// therefore needs a public parameterless constructor and must derive from
        /// AggregateFunction, or the cast fails. Name keeps the token's text, and the single
        /// argument may be any expression inside the brackets, such as a * b.
        /// </summary>
        private static Bucket ParseAggregateFunction(ISQLParserContext reader)
        {
            Token token = reader.Current;
            var aggr = token as IAggregateFunctionName;
            if (aggr == null)
                throw new ParserException("E2468-23: SQL expected aggregate function, got [" + reader.Current + "].");

            reader.Read();
            var function = (Language.Queries.AggregateFunction)Activator.CreateInstance(aggr.AggregateType);
            function.Name = token.Value;

            reader.ReadBracketOpen();
            function.Argument = reader.ParseExpression();
            reader.ReadBracketClose();
            return function;
        }

        /// <summary>
        /// and = relation ('AND' relation)*
        /// </summary>
        private static Bucket ParseANDCondition(ISQLParserContext reader, int level = 0)
        {
            // Folds relations the same way ParseCondition folds AND-groups, but on AND. Because
            // ParseCondition calls this method for each OR operand, a OR b AND c groups as a OR (b
            // AND c).
            Bucket right;
            Bucket left = null;
            while (true)
            {
                right = ParseRelation(reader);
                if (false == reader.Read<AND>())
                    break;

                left = CreateCondition(left, right, new LogicalANDOperator());
            }
            left = CreateCondition(left, right, new LogicalANDOperator());



            return left;
        }

        /// <summary>
        /// Creates R-condition bucket by adding aditional relational condition into L-condition (if it exists).
        /// </summary>
        private static Bucket CreateCondition(Bucket left, Bucket right, Operator op)
        {
            // Preconditions: right is present and op is a binary logical operator. With no left
            // side, the right side is returned alone, which is how every chain starts. If left is
            // a Condition whose Operator is the same object as op, right is appended to it in
            // place; otherwise both sides go into a new AllCondition for AND or AnyCondition for
            // OR.
            RuntimeChecking.Check(right != null);
            RuntimeChecking.Check(op is LogicalOperator);
            RuntimeChecking.Check(op is BinaryOperator);

            Bucket newVersion;

            if (left == null)
                newVersion = right;
            else
            {
                var leftCondition = left as Condition;
                if ((leftCondition != null) && ((object)leftCondition.Operator == (object)op))
                {
                    leftCondition.AddRelation(right);
                    newVersion = left;
                }
                else if (op is LogicalANDOperator)
                    newVersion = new Language.Queries.Conditions.AllCondition(new Bucket[] { left, right });
                else if (op is LogicalOROperator)
                    newVersion = new Language.Queries.Conditions.AnyCondition(new Bucket[] { left, right });
                else
                    throw new ParserException("E4211-01: expected logical operator, found " + op + ".");
            }
            return newVersion;
        }

        /// <summary>
        /// A leading '(' is always taken as a nested condition. Otherwise an expression is parsed,
        /// and the token after it selects the relation kind: IS NULL, IN with a subquery, LIKE,
        /// BETWEEN or a comparison operator.
        /// </summary>
        private static Bucket ParseRelation(ISQLParserContext reader)
        {
            Bucket condition;
            if (reader.Read<BracketOpen>())
            {
                condition = ParseCondition(reader);
                reader.ReadExpect<BracketClose>();
            }
            else
            {
                // ParseFactor builds relations for NOT and EXISTS, and such a result is caught by
                // the relation check below.
                Bucket left = reader.ParseExpression();

                // if the result of expression turned out to be a relation we must return it immediately
                if (left is Language.Relations.Abstract.Relation)
                    condition = left;
                else if (reader.Read<IS>())
                {
                    reader.ReadExpect<NULL>();
                    condition = new Language.Relations.UnaryRelation(left, new IsNullOperator());
                }
                else if (reader.Read<IN>())
                    condition = new InRelation(left, ParseSubQuery(reader, new Language.ParserStates.InSubQuery()));
                else if (reader.Read<LIKE>())
                {
                    Bucket right = reader.ParseExpression();
                    condition = new Language.Relations.BinaryRelation(left, right, new LikeOperator());
                }
                else if (reader.Read<BETWEEN>())
                {
                    // BETWEEN low AND high becomes an AllCondition of left >= low and left <=
                    // high, so x BETWEEN 1 AND 5 yields x >= 1 and x <= 5. The AND is consumed
                    // here, so ParseANDCondition never treats it as a logical AND.
                    Bucket right = reader.ParseExpression();
                    reader.ReadExpect<AND>();
                    Bucket high = reader.ParseExpression();
                    var bucket = new Language.Queries.Conditions.AllCondition();
                    bucket.AddRelation(new Language.Relations.BinaryRelation(left, right, new CompareGreaterEqualOperator()));
                    bucket.AddRelation(new Language.Relations.BinaryRelation(left, high, new CompareLessEqualOperator()));
                    condition = bucket;
                }
                else if (reader.Current is IRelationOperator oper)
                {
                    // The comparison operator token supplies the Operator object used by the
                    // relation.
                    reader.Read();
                    Bucket right = reader.ParseExpression();
                    condition = new Language.Relations.BinaryRelation(left, right, oper.Op);
                }
                else
                    throw new ArgumentException("E4188-27: expected relation operator, found " + reader.Current.Value.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".");
            }

            return condition;
        }
        #endregion
    }
}
