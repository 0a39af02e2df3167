/*
 * Parses SQL text into either a catalog or an ad hoc query. ParseTop binds a tokenizer, pushes a
 * start state with its root element, and repeatedly calls ParseRecurse, which collects leading
 * keywords until the syntax dictionary maps them to a syntax class, then lets that class parse.
 * Each result is added to the innermost stack element that is an ISQLContainer. At end of input
 * Unwind pops the stack, feeding each element to its parent, and returns the root. The same
 * instance resolves tables, schemas and procedures against the catalog, and SetParameters must be
 * called before Parse for parameters to reach the query.
 */
using Common;
using SQL2DB.Diagnostics;
using SQL2DB.Exceptions;
using SQL2DB.Interfaces;
using SQL2DB.Language;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Procedures;
using SQL2DB.Language.Queries;
using SQL2DB.Language.Schemas;
using SQL2DB.Language.Statements.Flow;
using SQL2DB.Language.Syntax;
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Load;
using SQL2DB.Parser;
using SQL2DB.PhysicalSchema;
using SQL2DB.Tokens;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SQL2DB.Language
{
    internal class SQLParserCore :
        ISQLParserContext,
        ISQLResolutionContext,
        ISQLTableResolutionContext,
        ISQLSchemaResolutionContext,
        ISQLProcedureResolutionContext
    {
        /// <summary>
        /// Set only while ParseTop runs; the Reader accessor suppresses the null check, so token
        /// access outside a parse throws NullReferenceException.
        /// </summary>
        Tokenizer? _reader;

        /// <summary>
        /// Lazy builds the dictionary once, on first use, and every parser instance shares it.
        /// </summary>
        private readonly static Lazy<SQLSyntaxDictionary> _syntaxmap = new Lazy<SQLSyntaxDictionary>(ValidateSyntaxMap);


        /// <summary>
        /// Null until SetParameters receives a non-empty list; Parse copies each entry into the new
        /// AdHocQuery.
        /// </summary>
        private List<Parameter>? _parameters;

        private ICatalog Catalog { get; }

        public event SQLParserVariableEventHandler? EnvironmentVariableRequested;
        public ISQLParserEngineCallback? Engine { get; }

        private Tokenizer Reader
        {
            get => _reader!;
        }

        /// <summary>
        /// Each entry pairs a parser state with the element being built; the top entry is the
        /// innermost construct.
        /// </summary>
        private Stack<SQLParserStackEntry> Stack { get; }

        SQLSyntaxDictionary SyntaxMap => _syntaxmap.Value;

        public SQLParserCore(ICatalog catalog, ISQLParserEngineCallback? engine = null)
        {
            Catalog = catalog;
            Engine = engine;
            Stack = new Stack<SQLParserStackEntry>();
        }


        protected bool ShowStack => ClassTrace.IsTraceEnabled(typeof(SQLCompilerStackTraceFlag));

        public override string ToString() => GetType().Name;

        private void Trace(string message, params object[] data)
        {
            Trace(true, message, data);
        }

        private void Trace(bool condition, string message, params object[] data)
        {
            if (condition) Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        /// <summary>
        ///   <para>Returns a string that indicates the current state of the evaluation stack to be used
        ///   if some troubles occur.</para>
        /// </summary>
        /// <remarks>
        ///   <para>This method is used internally to provide context information for an internally comparing algorithm.</para>
        /// </remarks>
        /// <returns></returns>
        public string GetStackDebugString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[SQLParserCore] evaluation stack:");
            sb.AppendLine("(");
            // Stack enumeration runs from top to bottom, so the innermost entry is printed first.
            foreach (SQLParserStackEntry e in Stack)
            {
                sb.AppendLine("  " + e.State.GetType().Name.PadRight(30) + " " + e.Element?.ToString());
            }
            sb.Append(")");
            return sb.ToString();
        }

        private static SQLSyntaxDictionary ValidateSyntaxMap()
        {
            return new SQLSyntaxDictionary();
        }

        /// <summary>
        ///   <para>Use the parameter list to construct the parameter variables automatically.</para>
        /// </summary>
        /// <param name="parameters"></param>
        public void SetParameters(IEnumerable<IParameterInfo>? parameters)
        {
            SetState(new ParserStates.AdHocParsing());
            if (parameters == null || !parameters.Any())
                return;
            List<Parameter> list = new List<Parameter>();
            // Cast throws InvalidCastException for any IParameterInfo that is not an
            // SQLParameterInfo.
            foreach (var p in parameters.Cast<SQLParameterInfo>())
                if (p.Instruction is LoadInstruction v)
                {
                    // A missing prefix is added, so "id" becomes "@id" while "@id" stays as it is.
                    string name = p.Name; if (!name.StartsWith("@")) name = "@" + name;
                    IDataType datatype = v.GetDataType();
                    var np = new Parameter(name, datatype);
                    list.Add(np);
                }
                else
                    throw new ArgumentException("E4218-15: parameter instruction [" + p.Instruction?.ToString() + "] was not accepted.");
            _parameters = list;
        }

        public ICatalog ParseCatalog(Tokenizer reader)
        {
            SetState(new ParserStates.CatalogParsing());
            // The new catalog is the root stack element, and because a full unwind returns the
            // bottom element, the same object comes back as the result.
            var catalog = (Schemas.Catalog)ParseTop(reader, new ParserStates.CatalogElement(), new Schemas.Catalog())!;
            // Validation runs with this parser as resolution context, so the catalog can look up
            // tables and procedures through it.
            catalog.Validate(this);
            return catalog;
        }

        public object Parse(Tokenizer reader)
        {
            SetState(new ParserStates.AdHocParsing());
            AdHocQuery query = new AdHocQuery(this);
            if (_parameters != null)
                foreach (var p in _parameters)
                    query.AddParameter(p);
            // Only results that implement ISQLResolutionElement are validated below; anything else
            // is returned unchecked.
            object result = ParseTop(reader, new ParserStates.ProcedureElement(), query)!;
            if (result is ISQLResolutionElement z)
                z.Validate(this);
            return result;
        }


        #region ISQLParserContext members

        Token ISQLParserContext.Current
        {
            get => Reader.Current;
        }

        private Token? _statementstart = null;

        Token ISQLParserContext.StatementStart
        {
            get => _statementstart!;
        }

        /// <summary>
        /// The location is that of the current token, not of the statement start.
        /// </summary>
        SourceLocation ISQLParserContext.Location => CurrentToken.Location;

        private SQLParserGeneralState _gstate = new ParserStates.Initial();

        private void SetState(SQLParserGeneralState snew)
        {
            // Comparing types keeps the existing instance when a state of the same kind is set
            // again.
            if (_gstate.GetType() != snew.GetType())
                _gstate = snew;
        }

        private Token CurrentToken { get => Reader.Current; }

        public IEnumerable<object> StackElements
        {
            get => GetStackElements();
        }

        /// <summary>
        /// Elements come from top to bottom with nulls skipped, so a search for the first match
        /// finds the innermost one.
        /// </summary>
        private IEnumerable<object> GetStackElements()
        {
            return
                from e in Stack
                select e.Element into e
                where e != null
                select e;
        }

        public bool Match(Type tokentype) => Reader.Match(tokentype);

        public Token Read() => Reader.Read();

        public bool Read(Type tokentype) => Reader.Read(tokentype);

        public void PutBack(Token token) => Reader.PutBack(token);

        string ISQLParserContext.GetText(SourceLocation start, SourceLocation end)
        {
            // The text runs from the start of one location up to, but not including, the start of
            // the other; starts 10 and 25 give 15 characters.
            return Reader.Text.Substring(start.StartPosition, end.StartPosition - start.StartPosition);
        }

        public bool Read<T>() => Reader.Read(typeof(T));

        /// <summary>
        /// Consumes any run of consecutive statement terminators, e.g. three in a row, and stops at
        /// the first other token.
        /// </summary>
        public void SkipEndOfStatement()
        {
            while (Read<EndOfStatement>()) ;
        }

        #endregion

        #region ISQLParserStackContext Members

        public void Push(SQLParserState state, object? element = null)
        {
            var entry = new SQLParserStackEntry(state, element);
            Stack.Push(entry);
            // The logged count already includes the entry just pushed.
            Trace(ShowStack, "M4188-24: +++ " + Stack.Count.ToString() + " " + entry);
        }


        /// <summary>
        ///   <para>Pop an element from the stack.</para>
        /// </summary>
        public void Pop()
        {
            // Peek runs before Pop, so popping an empty stack throws while building the trace
            // message.
            Trace(ShowStack, "M4188-25: --- " + Stack.Count.ToString() + " " + Stack.Peek());
            Stack.Pop();
        }


        #endregion

        #region ISQLParserElementMatching Members

        public Bucket ParseExpression() => ExpressionSyntax.Parse(this);

        public Bucket ParseCondition() => ExpressionSyntax.ParseCondition(this);

        public IStatement ParseStatement()
        {
            IStatement s;
            try
            {
                // A StatementElement entry marks the nested statement; the finally block pops it
                // even when parsing throws, which keeps the stack balanced for the caller.
                Push(new ParserStates.StatementElement(), null);
                s = (IStatement)ParseRecurse()!;
                SkipEndOfStatement();
            }
            finally
            {
                Pop();
            }
            return s;
        }

        public IQualifiedName ParseQualifiedName() => QualifiedNameSyntax.ParseQualifiedName(this);

        public ITableAlias ParseTableAlias() => TableReferenceSyntax.ParseTableAlias(this);

        public VariableReference ParseVariableReference()
        {
            // The variable name is taken from the current token, and that token is then consumed.
            string varname = Reader.Current.Value;
            Reader.Read();
            return ParseVariableReference(varname);
        }

        public VariableReference ParseVariableReference(string name)
        {
            // The innermost Procedure on the stack owns the variable; First throws when no
            // procedure is being parsed.
            return new VariableReference(StackElements.OfType<Procedure>().First().GetVariable(name));
        }

        #endregion

        public object? RequestEnvironmentVariable(string varname)
        {
            var x = new SQLParserVariableEventArgs(varname);
            // Handlers supply the value by setting Value; with no handler attached the result is
            // null.
            if (EnvironmentVariableRequested != null)
                EnvironmentVariableRequested(this, x);
            return x.Value;
        }

        public ITableDefinition GetTable(object argument)
        {
            ITableDefinition? target;
            // A null catalog fails the pattern test and is reported with status
            // E_CATALOG_NO_CURRENT; a catalog without resolution support raises
            // NotSupportedException.
            if (Catalog is ISQLResolutionContext rc)
                target = rc.GetTable(argument);
            else if (Catalog == null)
                throw new ParserStatusException(DB_STATUS.E_CATALOG_NO_CURRENT, "E4225-05: catalog unavailable.");
            else
                throw new NotSupportedException("E4222-03: catalog does not support resolution.");
            return target;
        }


        /// <summary>
        ///   <para>Retrieve the named schema by name.</para>
        /// </summary>
        /// <remarks>
        ///   <para>As it is the case with tables, the object returned will be dependent on the
        ///     situation. In parsing mode, it will be a schema object (as unresolved as the
        ///     table reference object). When an application queries the objects, a real
        ///     schema object will be returned.</para>
        /// </remarks>
        /// <param name="schemaname"></param>
        /// <returns></returns>
        ISchema ISQLSchemaResolutionContext.GetSchema(string schemaname)
        {
            // The match is exact and case-sensitive, and the first schema wins; when none matches,
            // null is returned despite the non-nullable result type.
            ISchema? schema = Catalog.Schemas.Where(e => e.Name == schemaname).FirstOrDefault();
            return schema!;
        }

        public IProcedure GetProcedure(string procname)
        {
            // Same exact, first-match lookup as for schemas, but a missing procedure throws
            // instead of returning null.
            IProcedure? procedure = Catalog.Procedures.Where(p => p.Name == procname).FirstOrDefault();
            if (procedure != null)
                return procedure;
            else
                throw new ProcedureNotFoundException(DB_STATUS.E_PROCEDURE_NOT_FOUND, "E4413-21: procedure " + procname.Quote() + " was not found.");
        }



        /// <summary>
        ///   <para>Incrementally parses the provided expression.</para>
        /// </summary>
        /// <remarks>
        ///   <para>The <see cref="Parse"/> method is used to parse a text; in the course,
        ///     as long as the end of the input has not been reached, the next command 
        ///     will be parsed from the input.</para>
        /// </remarks>
        /// <param name="reader"></param>
        private object? ParseTop(Tokenizer reader, SQLParserState? startstate, object? element)
        {
            try
            {
                _reader = reader; // allow recursive [re-]entrance on subqueries.
                // Clearing here and again in the finally block means each top-level parse starts
                // and ends with an empty stack.
                Stack.Clear();
                // The token stream must begin with StartOfFile, otherwise ReadExpect throws.
                this.ReadExpect<StartOfFile>();
                if (startstate != null)
                    Push(startstate, element);
                // Each top-level statement result is added to the innermost container; null
                // results are ignored.
                while (!(CurrentToken is EndOfFile))
                    ProcessResult(ParseRecurse());
                // Unwind without a check pops everything and returns the bottom (root) element.
                return Unwind();
            }
            finally
            {
                _reader = null;
                Stack.Clear();
            }
        }

        /// <summary>
        ///   <para>Handling of keywords with two elements of syntax sequences (like
        ///   <b>IS DISTINCT</b>, <b>SELECT TOP</b>, <b>OR REPLACE</b>). This routine
        ///   will search iterative for the syntax module which matches the sequence
        ///   of keywords read so far.</para>
        /// </summary>
        private object? ParseRecurse()
        {
            ISQLSyntax syntax;
            Type? deferred, matched;
            var names = new List<Token>();
            if (CurrentToken is EndOfFile) return null; // return nothing...
            // Recorded before any keyword is read, so StatementStart is the first token of the
            // statement even after keywords are consumed.
            _statementstart = CurrentToken; //// the syntax models may auto-unroll to the root element..
            matched = deferred = null;
            // Keywords are collected one by one; whenever the sequence so far maps to a syntax
            // type, it is remembered and consumed. For keywords A and B followed by an identifier:
            // A maps, so it is remembered and read; if A B also maps, that replaces it; the
            // identifier then triggers parsing with the last match.
            for (; ; )
            {
                bool iskeyword;
                if (CurrentToken is Keyword)
                {
                    names.Add(CurrentToken);
                    iskeyword = true;
                }
                else
                    iskeyword = false;
                // Before any keyword, an identifier must be a label followed by ':'; any other
                // token is a syntax error.
                if (!names.Any())
                    if (CurrentToken is Identifier t)
                    {
                        Read();
                        if (!this.Match<Colon>())
                            throw new ParserSyntaxErrorException(Reader.SourceLocation, "E4404-09: SQL expected ':' after supposed label " + t.Value.Quote() + ".");
                        Read();
                        return new LabelStatement(t);
                    }
                    else
                        throw new ParserSyntaxErrorException(Reader.SourceLocation, "E2124-02: SQL unexpected token " + CurrentToken.Value.Quote() + ".");
                // Only keywords are looked up, and the whole sequence collected so far is passed,
                // so longer combinations replace shorter ones.
                if (iskeyword && SyntaxMap.TryGetSyntax(names.Select(t => t.Value), out deferred))
                {
                    matched = deferred;
                    deferred = null;
                    Read();
                }
                else if (matched != null)
                {
                    // Activator needs a public parameterless constructor on the syntax type; the
                    // keyword or token that ended the match is left unread for the syntax to see.
                    syntax = (ISQLSyntax)Activator.CreateInstance(matched)!;
                    matched = null;
                    // A syntax implementing ISQLSyntaxUnwind can first close enclosing constructs
                    // by popping entries until its condition rejects one.
                    UnwindBefore(syntax);
                    var result = syntax.Parse(this);
                    SkipEndOfStatement();
                    return result;
                }
                else
                {
                    // An unmatched keyword with no match so far is consumed, and the loop tries a
                    // longer sequence; a non-keyword ends the loop with an error.
                    if (!iskeyword)
                        break;
                    Read();
                }
            }
            // The error message quotes every keyword gathered, which helps show which combination
            // had no syntax.
            if (names.Count > 0)
                throw new ParserSyntaxErrorException(Reader.SourceLocation, "E4403-10: unable to derive command from arguments " + names.Select(t => t.Value).ToSeparatorList().Quote() + ".");
            else
                throw new ParserUnexpectedTokenErrorException(this);
        }

        private void ProcessResult(object? argument)
        {
            // The result goes to the innermost container on the stack; First throws when no entry
            // holds a container.
            if (argument != null)
                Stack.Select(e => e.Element).OfType<ISQLContainer>().First().AddObject(argument);
        }

        private void UnwindBefore(ISQLSyntax syntax)
        {
            if (syntax is ISQLSyntaxUnwind t)
                Unwind(t.GetUnwindCondition());
        }

        /// <summary>
        /// Entries are popped while the check accepts the top element, and each popped non-null
        /// element is handed to the next container below. The return value is the root after a full
        /// unwind, or the first element the check rejected, which stays on the stack.
        /// </summary>
        private object? Unwind(Func<object?, bool>? check = null)
        {
            object? previous = null; // element is always filled.
            while (Stack.Any())
            {
                previous = Stack.Peek().Element;
                if (check != null && !check(previous))
                    break;
                Stack.Pop();
                // The last entry has no parent left, so its element is returned instead of being
                // added anywhere.
                if (Stack.Any() && previous != null)
                    ProcessResult(previous);
            }
            return previous;
        }

    }
}
