/*
 * Represents one lock request as written, naming its target by Name, and turns it into concrete
 * requests with resolved ids. Validate is the entry point. It dispatches on LockType, looks up
 * schema and table names through the resolution context when their ids are still unset, and caches
 * the ids it finds. For a procedure it returns that procedure's own lock list. Unresolved ids read
 * as -1.
 */
using System;
using System.Collections.Generic;
using Common;
using SQL2DB.Language.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;
namespace SQL2DB.Language.Locking
{
	internal class LockSelectEntry : ILockRequest
	{
		//-------------
		//-- Properties
		//-------------
		public string Name;

		//-------------
		//-- Fields
		//-------------
		private int? _schemaid;
		/// <summary>
		/// A null here means the id has not been resolved yet. The copy constructor always sets
		/// both ids, so entries copied from another request never look up their name.
		/// </summary>
		private int? _tableid;
		public LOCK_TYPE LockType { get; set; }
		public LOCK_MODE LockMode { get; set; }
		/// <summary>
		/// -1 stands for an id that is unresolved or does not apply to this lock type.
		/// </summary>
		public int SchemaID => _schemaid ?? -1;
		public int TableID => _tableid ?? -1;

		//------------
		//-- Obects
		//------------
		public LockSelectEntry() { }
		public LockSelectEntry(ILockRequest lreq)
		{
			LockType = lreq.LockType;
			LockMode = lreq.LockMode;
			_schemaid = lreq.SchemaID;
			_tableid = lreq.TableID;
		}

		//------------
		//-- Logic
		//------------
		protected void Trace(bool condition, string message, params object[] data)
		{
			// Logging is skipped entirely when the condition is false, so callers can pass a trace
			// flag straight in.
			if (!condition)
				return;
			Log.CreateDebug()
					.WithHeader("[{0,-30}] {1}", this, message)
					.WithData(data)
					.Submit();
		}

		public override string ToString() => LockType.ToString().TrimPrefix("Lock").ToUpper() + " " + LockMode.ToString().TrimPrefix("Lock").ToUpper() + (Name == null ? "" : " " + Name);

		/// <summary>
		/// This is an iterator, so nothing is resolved and no exception is thrown until the result
		/// is enumerated. LockSelectStatement.Validate forces that with ToList.
		/// </summary>
		public IEnumerable<ILockRequest> Validate(ISQLResolutionContext nc, bool enabletablelocks)
		{
			switch (LockType)
			{
				case LOCK_TYPE.LockDatabase:
					yield return this;
					break;

				case LOCK_TYPE.LockSchema:
					ValidateSchema(nc);
					yield return this;
					break;

				case LOCK_TYPE.LockTable:
					foreach (var lr in ValidateTable(nc, enabletablelocks))
						yield return lr;
					break;

				case LOCK_TYPE.LockProcedure:
					foreach (var lr in ValidateProcedure(nc))
						yield return lr;
					break;

				default: throw new NotSupportedException($"E4411-15: lock type {LockType} was not supported.");
			}
		}

		//---------
		//-- util
		//---------
		private IEnumerable<ILockRequest> ValidateTable(ISQLResolutionContext nc, bool enabletablelocks)
		{
			// If GetTable returns null, the ids stay unset and every request yielded below carries
			// -1.
			if (_tableid == null)
			{
				var td = nc.GetTable(Name);
				if (td != null)
				{
					_schemaid = td.Schema.ID;
					_tableid = td.ID;
				}
			}

			// With table locks on, the table lock itself is kept and paired with a shared lock on
			// its schema. Otherwise the table request becomes a schema lock with the table's mode.
			if (enabletablelocks)
			{
				yield return this;
				yield return new LockRequestData(LOCK_TYPE.LockSchema, LOCK_MODE.LockShared, SchemaID, -1);
			}
			else
			{
				yield return new LockRequestData(LOCK_TYPE.LockSchema, LockMode, SchemaID, -1);
			}
		}

		private void ValidateSchema(ISQLResolutionContext nc)
		{
			// A schema name that cannot be resolved is an error here. An unresolved table name, by
			// contrast, passes through silently.
			if (_schemaid == null)
			{
				var sc = nc.GetSchema(Name);
				if (sc != null)
				{
					_schemaid = sc.ID;
				}
				else
				{
					throw new ArgumentException($"E4411-14: schema {Name.Quote()} was not found.");
				}
			}
		}

		private IEnumerable<ILockRequest> ValidateProcedure(ISQLResolutionContext nc)
		{
			// Procedure lookup needs a context that can also resolve procedures. The locks
			// returned are the target procedure's already merged list, not this entry.
			if (nc is ISQLProcedureResolutionContext pnc)
			{
				var proc = pnc.GetProcedure(Name);
				return proc.Locks;
			}
			else
			{
				throw new NotSupportedException("E4414-15: procedure resolve not supported.");
			}
		}
	}
}
