/*
 * Defines Variable, a named and typed value that data flow treats as constant and that rewrites as
 * its bare name. It also defines the abstract Procedure, which holds parameters, variables and
 * statements and is itself the resolution context those statements validate against. Table, schema
 * and other-procedure lookups go to the parent context. Locks and compiled output are both lazy.
 * The first read of Locks merges a shared database lock with the registered requests through a
 * LockSelectStatement. The first read of ParseResult transforms the statements through a
 * StatementContext. Locks and statements must therefore be in place before those reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using SQL2DB.Diagnostics;
using SQL2DB.Exceptions;
using SQL2DB.Extensions;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Schemas;
using SQL2DB.LogicalSchema;
using SQL2DB.Parser;
using SQL2DB.PhysicalSchema;
namespace SQL2DB.Language.Procedures
{
	//----------
	//-- Variable
	//----------

	internal class Variable : NamedObject, IVariable, IQueryConstant
	{
		//-------------
		//-- Properties
		//-------------
		public bool IsTemporary { get; set; }
		/// <summary>
		/// AddVariable sets this to the variable's position in declaration order. $RETVAL, added by
		/// the constructor, gets 0, so the first declared parameter or variable gets 1.
		/// </summary>
		public int StackIndex { get; set; }

		//-------------
		//-- Constructor
		//-------------
		public Variable(string name, IDataType type) : base(name, type)
		{
			// A type is required. The DataTypeIdentifier overload builds one through the factory
			// before reaching this check.
			if (type == null)
				throw new ArgumentNullException(nameof(type));
		}

		public Variable(string name, DataTypeIdentifier typeid) : this(name, Factory.DataTypeFactory.Create(typeid))
		{
		}

		//-------------
		//-- IColumnExpression
		//-------------
		public IDataType DataType => GetDataType();

		//-------------
		//-- Data flow
		//-------------
		protected override bool GetIsConstant() => true;

		//-----------
		//-- DbSyntax
		//-----------
		public override void GetReparseableString(IRewriteContext writer)
		{
			writer.Append(Name);
		}
	}

	//-----------------------------
	//-- Procedure base
	//-----------------------------

	internal abstract class Procedure : SchemaElement, IProcedure, IBucketContainer, ISQLContainer, ISQLResolutionContext, ISQLTableResolutionContext, ISQLSchemaResolutionContext, ISQLProcedureResolutionContext
	{
		//------------------
		//-- Member variables
		//------------------
		private readonly Dictionary<String, Variable> _varmap;
		/// <summary>
		/// _varmap serves name lookup and duplicate detection. _varlist keeps declaration order,
		/// which StackIndex and Variables rely on.
		/// </summary>
		private readonly List<Variable> _varlist;
		private readonly List<IStatement> _statements;
		private readonly Lazy<SQLParserResult> _parseresult;
		private readonly List<ILockRequest> _requestedlocks;
		private readonly Lazy<ILockRequest[]> _locks;
		/// <summary>
		/// Set by the constructor and replaced by Validate. All table, schema and named-procedure
		/// lookups, and lock validation, go through it.
		/// </summary>
		private ISQLResolutionContext _parentnc;

		//-------------
		//-- IProcedure
		//-------------
		public IEnumerable<ILockRequest> Locks => _locks.Value;
		public virtual string QualifiedName => (Schema != null ? Schema.Name + "." : "") + Name;
		/// <summary>
		/// Only Parameter instances are returned, so $RETVAL and plain variables are excluded.
		/// </summary>
		public IEnumerable<IParameter> Parameters => _varmap.Values.OfType<Parameter>();
		public SQLParserResult ParseResult => _parseresult.Value;
		public bool Replace { get; set; }
		public IVariable ReturnValue { get; private set; }
		public string SQLText { get; set; }
		public IEnumerable<IStatement> Statements => _statements;
		public IEnumerable<IVariable> Variables => _varlist;

		//-------------
		//-- Constructor
		//-------------
		private Procedure(string name) : base(name)
		{
			//-- container stuff
			_parseresult = new Lazy<SQLParserResult>(ValidateParseResult);
			_varmap = new Dictionary<String, Variable>();
			_varlist = new List<Variable>();
			_statements = new List<IStatement>();
			_requestedlocks = new List<ILockRequest>();
			_locks = new Lazy<ILockRequest[]>(() => ValidateLocks()?.ToArray());
		}

		public Procedure(ISQLResolutionContext parent, IQualifiedName name, int id = -1) : this(name.TableName)
		{
			this.ID = id;
			this._parentnc = parent;
			// Registered before anything else, which gives the return value stack slot 0.
			ReturnValue = AddVariable(new Variable("$RETVAL", DataTypeIdentifier.INT));
		}

		//------
		//-- IoC
		//------
		protected bool ShowListing => Common.ClassTrace.IsTraceEnabled(typeof(SQLCompilerListingTraceFlag));
		/// <summary>
		/// True when either the listing trace flag or the lock-select trace flag is enabled.
		/// </summary>
		protected bool ShowLocks => Common.ClassTrace.IsTraceEnabled(typeof(SQLCompilerListingTraceFlag)) || Common.ClassTrace.IsTraceEnabled(typeof(SQLCompilerLockSelectTraceFlag));

		//-----------------------
		//-- Member Access Methods
		//-----------------------
		public void AddParameter(Parameter parameter)
		{
			AddVariable(parameter);
		}

		public void AddStatement(IStatement argument)
		{
			// The cast throws InvalidCastException for any IStatement that is not a Statement.
			// Validation runs before the add, so a statement that fails validation is never
			// stored.
			var statement = (SQL2DB.Language.Statements.Abstract.Statement)argument;
			statement.Validate(this);
			this._statements.Add(statement);
		}

		public IVariable AddVariable(Variable argument)
		{
			// The duplicate check comes before StackIndex is assigned, so a rejected variable
			// leaves the list, the map and its own index unchanged.
			if (_varmap.ContainsKey(argument.Name))
				throw new ArgumentException($"E2313-08: variable {argument.Name.Quote()} is already defined.");
			argument.StackIndex = _varlist.Count;
			this._varlist.Add(argument);
			_varmap[argument.Name] = argument;
			return argument;
		}

		public Variable GetVariable(string name)
		{
			if (!_varmap.TryGetValue(name, out Variable v))
				throw new ObjectNotFoundException($"E2542-04: SQL variable {name.Quote()} was not found.");
			return v;
		}

		//--------
		//-- Repro
		//--------
		IEnumerable<Bucket> IBucketContainer.GetDescendants()
		{
			// Variables come first in declaration order, then only those statements that are
			// Buckets.
			foreach (Variable c in Variables)
				yield return c;
			foreach (var c in Statements.OfType<Bucket>())
				yield return c;
		}

		//----------
		//-- Language
		//----------
		public override void Validate(ISQLResolutionContext nc)
		{
			// Validation here only rebinds the parent context. It does not revalidate statements
			// already added.
			_parentnc = nc;
		}

		public ITableDefinition GetTable(object tablename)
		{
			return _parentnc.GetTable(tablename);
		}

		public ISchema GetSchema(string schemaname)
		{
			return _parentnc.GetSchema(schemaname);
		}

		public IProcedure GetProcedure(string procname)
		{
			// A null name refers to this procedure itself rather than one found through the
			// parent.
			if (procname != null)
			{
				return _parentnc.GetProcedure(procname);
			}
			else
			{
				return this;
			}
		}

		/// <summary>
		/// Requests registered after Locks has been read are ignored, because the merged array is
		/// cached on that first read.
		/// </summary>
		public void RegisterLocks(IEnumerable<ILockRequest> arguments)
		{
			_requestedlocks.AddRange(arguments);
		}

		public void RegisterLocks(ILockRequest argument)
		{
			_requestedlocks.Add(argument);
		}

		private IEnumerable<ILockRequest> ValidateLocks()
		{
			var lstq = new Locking.LockSelectStatement();
			// Every procedure's lock list starts with a shared database lock, merged with whatever
			// was registered.
			lstq.AddEntry(LOCK_TYPE.LockDatabase, LOCK_MODE.LockShared);
			lstq.WithRequests(_requestedlocks);
			// Names are resolved against the parent context, not the procedure, so schema and
			// table lookups reach the enclosing catalog.
			lstq.Validate(_parentnc);

			return lstq.Entries;
		}

		//-------------
		//-- Parse Tree
		//-------------
		public virtual void AddObject(object argument)
		{
			// Parameter must be tested before Variable, since a Parameter is also a Variable and
			// would otherwise be added without the parameter path.
			if (argument is IStatement)
				AddStatement((IStatement)argument);
			else if (argument is Parameter)
				AddParameter((Parameter)argument);
			else if (argument is Variable)
				AddVariable((Variable)argument);
			else
				throw new ArgumentException();
		}

		//------
		//-- Fmt
		//------
		public override void GetReparseableString(IRewriteContext writer)
		{
			writer.Append("CREATE PROCEDURE " + QualifiedName);
			writer.AppendLine();
			// Compared by reference so that a comma and line break go between parameters only,
			// never after the last one.
			var plast = Parameters.LastOrDefault();
			foreach (var p in Parameters)
			{
				writer.Append("   ");
				writer.Write(p);
				writer.Append(" ");
				writer.Append(p.DataType.TypeName);
				if (p.DefaultValue != null)
				{
					writer.Append(" = ");
					writer.Write(p.DefaultValue);
				}

				if (p != plast)
				{
					writer.Append(",");
					writer.AppendLine();
				}
			}

			writer.Append(" AS");
			writer.AppendLine();
			writer.Append("BEGIN");
			writer.Indent();

			foreach (var stmt in _statements)
			{
				writer.AppendLine();
				// A statement that cannot rewrite itself produces an error placeholder in the text
				// rather than aborting the whole rewrite.
				if (stmt is ISQLRewriteElement rwe)
				{
					rwe.GetReparseableString(writer);
				}
				else
				{
					writer.Write($"(E4218-14: unable to rewrite [{stmt}])");
				}
			}
			writer.Unindent();
			writer.AppendLine();
			writer.Append("END");
		}

		//--------
		//-- Utils
		//--------
		public byte[] GetByteCode() => ParseResult.CommandCode;
		public string GetQueryPlan() => ParseResult.Listing;

		//-------------
		//-- Expansion
		//-------------

		private SQLParserResult ValidateParseResult()
		{
			// The compiled result is built from the procedure's current statements and stamped
			// with the procedure's SQLText.
			var result = new StatementContext(this).Transform();
			result.SQLText = this.SQLText;
			return result;
		}
	}
}
