/*
 * Parsing state that syntax elements work against. It gives token access through Current, Read,
 * Match and PutBack, and source positions through Location and GetText. It keeps a stack of
 * SQLParserState entries through Push, Pop and StackElements, and it offers helper parsers for
 * expressions, conditions, statements, qualified names, aliases and variable references.
 */
using Common;
using System;
using System.Collections.Generic;
using SQL2DB.LogicalSchema;
using SQL2DB.Parser;
using SQL2DB.Tokens;

using SQL2DB.Language.Procedures;

namespace SQL2DB.Language 
{
    internal interface ISQLParserContext
    {
        public Token Current
        {
            get;
        }

        public Token StatementStart
        {
            get;
        }

        /// <summary>
        /// Match and Read(Type) take a token type and return a bool, unlike the Read overload with
        /// no arguments, which returns the Token itself.
        /// </summary>
        bool Match(Type tokentype);

        Token Read();
        bool Read(Type tokentype);

        public void PutBack(Token token);
        
        /// <summary>
        /// Returns the source text between two SourceLocation values, such as StatementStart's
        /// position and Location.
        /// </summary>
        public string GetText(SourceLocation start, SourceLocation end);

        public SourceLocation Location
        {
            get;
        }
        public IEnumerable<object> StackElements
        {
            get;
        }

        public void Push(SQLParserState state, object element);
        public void Pop();

        

        public ISQLParserEngineCallback Engine
        {
            get;
        }

        public object RequestEnvironmentVariable(string varname);

        public Bucket ParseExpression();
        public Bucket ParseCondition();
        public IStatement ParseStatement();
        public IQualifiedName ParseQualifiedName();
        public ITableAlias ParseTableAlias();
        public VariableReference ParseVariableReference();
        public VariableReference ParseVariableReference(string name);
    }
}
