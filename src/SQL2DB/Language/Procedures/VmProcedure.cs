/*
 * The lazy values form a chain. Reading Parameters or GetQueryPlan builds Codelet, which needs
 * Procedure, which needs ParseResult, which needs SQLText, which runs a catalog query through
 * Engine. Along the way the stored CREATE text is compiled and the single IProcedure it defines is
 * extracted. Its text, listing and parameters are then copied into a new SQLParserResult. Schema
 * and ID must be set before first use, because the catalog query is built from them. Members that
 * this proxy cannot supply throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using SQL2DB.Diagnostics;
using SQL2DB.Exceptions;
using SQL2DB.Interfaces;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Schemas;
using SQL2DB.LogicalSchema;
using SQL2DB.Parser;
using SQL2DB.PhysicalSchema;
using SQL2DB.Records;
namespace SQL2DB.Language.Procedures
{
	//------------------------------------------------------------------------------------------------
	//-- VmProcedure: A lazy proxy for a stored procedure held by the engine.
	//-- Loads the procedure's SQL text from the system catalog and reparses it on demand.
	//------------------------------------------------------------------------------------------------

	internal class VmProcedure : SchemaElement, IProcedure
	{
		//-------------
		//-- Properties
		//-------------
		protected ISQLParserEngineCallback Engine { get; }
		protected bool ShowListing => Common.ClassTrace.IsTraceEnabled(typeof(SQLCompilerListingTraceFlag));
		private readonly Lazy<string> _sqltext;
		private readonly Lazy<IDataEngineCodelet> _parseresult;
		/// <summary>
		/// Holds metadata copied from the reparsed procedure. It is separate from _parseresult,
		/// which holds the compile result of the CREATE text itself.
		/// </summary>
		private readonly Lazy<IDataEngineCodelet> _codelet;
		private readonly Lazy<IProcedure> _procedure;
		private IDataEngineCodelet Codelet => _codelet.Value;

		//-------------
		//-- Constructor
		//-------------
		public VmProcedure(ISQLParserEngineCallback engine, string name) : base(name)
		{
			// An engine is required, since every lazy value ultimately loads or compiles through
			// it.
			Engine = engine ?? throw new ArgumentNullException(nameof(engine));
			_parseresult = new Lazy<IDataEngineCodelet>(ValidateParseResult);
			_codelet = new Lazy<IDataEngineCodelet>(QueryProcedureMetadata);
			_procedure = new Lazy<IProcedure>(ValidateProcedure);
			_sqltext = new Lazy<string>(ValidateSQLText);
		}

		//-------------
		//-- IProcedure
		//-------------
		public IEnumerable<ILockRequest> Locks => Procedure.Locks;
		public IEnumerable<IParameter> Parameters => Codelet.Parameters;
		protected IDataEngineCodelet ParseResult => _parseresult.Value;
		public IProcedure Procedure => _procedure.Value;
		public bool Replace => throw new NotSupportedException();
		public IVariable ReturnValue => throw new NotSupportedException();
		public string SQLText => _sqltext.Value;
		public IEnumerable<IStatement> Statements => throw new NotSupportedException();
		public IEnumerable<IVariable> Variables => throw new NotSupportedException();

		//--------
		//-- Utils
		//--------
		public byte[] GetByteCode() => Codelet.CommandCode;
		public string GetQueryPlan() => Codelet.Listing;

		//-------------
		//-- Expansion
		//-------------
		private string ValidateSQLText()
		{
			// Schema.ID and ID are interpolated straight into the query text.
			var sql = $" select SQLText from [SYSTEM_PROCEDURES] where SchemaID = {Schema.ID} and ProcedureID = {ID}";
			// Engine must also implement IDataEngineAdapter, or the cast throws. First throws if
			// the query returns no record set or no row, and the value is taken from column 0.
			return (string)((IDataEngineAdapter)Engine).Execute(sql, null).RecordSets.First().First()[0];
		}

		private IDataEngineCodelet ValidateParseResult()
		{
			// ValidateProcedure reads SyntaxObject from this result, and the query plan option is
			// switched on for the compile.
			return Engine.GenerateDynamicCode(null, SQLText, new SQLParserOptions { EnableQueryPlan = true, WantObject = true });
		}

		private IProcedure ValidateProcedure()
		{
			// Each step checks one level of shape: an AdHocQuery whose statements reduce through
			// TheOneAndOnly to a SchemaModificationStatement, whose SchemaObject is an IProcedure.
			// Any mismatch raises a bad-schema error with its own code.
			var aq = ParseResult.SyntaxObject as AdHocQuery ?? throw new SchemaException(DB_STATUS.E_BAD_SCHEMA, "E2125-18: expected [AdHocQuery].");
			var so = aq.Statements.TheOneAndOnly() as SQL2DB.Language.Statements.Schemas.SchemaModificationStatement ?? throw new SchemaException(DB_STATUS.E_BAD_SCHEMA, "E2125-19: expected [SchemaModificationStatement].");
			return so.SchemaObject as IProcedure ?? throw new SchemaException(DB_STATUS.E_BAD_SCHEMA, "E2125-20: expected [IProcedure].");
		}

		private IDataEngineCodelet QueryProcedureMetadata()
		{
			var codelet = new SQLParserResult();
			// Any failure in the chain, whether loading the text, compiling it or building the
			// plan, surfaces here wrapped with the procedure's name.
			try
			{
				codelet.SQLText = Procedure.SQLText;
				codelet.Listing = Procedure.GetQueryPlan();
				codelet.Parameters = Procedure.Parameters;
			}
			catch (Exception ex)
			{
				throw new ApplicationException($"E2125-17: procedure {Name.Quote()} metadata retrieval error.", ex);
			}
			return codelet;
		}
	}
}
