/*
 * Collects lock entries, expands each against a resolution context, and merges them into a sorted
 * array. That array is what Emit hands to the LockSelect operation. Validate must run before
 * Entries is first read, because the lazy ValidateEntries reads the list that Validate fills. The
 * merged array is built once and cached. Requests with the same type and ids collapse into one,
 * whose mode is the lowest LOCK_MODE value among them.
 */
using System.Collections.Generic;
using System.Linq;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Locking;
using SQL2DB.PhysicalSchema;
namespace SQL2DB.Language.Locking
{
	//--------------------
	//-- LockSelectStatement
	//--------------------

	internal class LockSelectStatement : Statement
	{
		//------------------
		//-- Member variables
		//------------------
		private readonly System.Collections.Generic.List<LockSelectEntry> _givenentries;
		/// <summary>
		/// Computed on the first read of Entries and never rebuilt, so entries added or revalidated
		/// afterwards do not change it.
		/// </summary>
		private readonly System.Lazy<ILockRequest[]> _entries;
		private List<ILockRequest> _validatedentries;


		//-------------
		//-- Properties
		//-------------
		public IEnumerable<ILockRequest> Entries => _entries.Value;

		/// <summary>
		/// Fixed at true, so table entries keep their own table locks in both expansion and
		/// grouping.
		/// </summary>
		public bool EnableTableLocks => true;

		//-------------
		//-- Object
		//-------------
		public LockSelectStatement()
		{
			_givenentries = new List<LockSelectEntry>();
			_entries = new System.Lazy<ILockRequest[]>(ValidateEntries);
		}

		//----------
		//-- Language
		//----------
		public override void Validate(ISQLResolutionContext nc)
		{
			base.Validate(nc);
			// ToList enumerates each entry's lazy iterator, so name lookups and their errors
			// happen at this point.
			_validatedentries = _givenentries.SelectMany(e => e.Validate(nc, EnableTableLocks)).ToList();
		}

		private ILockRequest[] ValidateEntries()
		{
			// The grouping key is the same string as the ordering key, so each distinct target
			// ends up as exactly one request, sorted by that key.
			var normalized = (from e in _validatedentries
							  group e by BuildGroupingKey(e)
							  into grouping
							  select BuildLockRequest(grouping)
							  ).OrderBy(e => BuildOrderingKey(e));

			return normalized.ToArray();
		}

		public void AddEntry(LOCK_TYPE locktype, LOCK_MODE lockmode, string name = null)
		{
			_givenentries.Add(new LockSelectEntry { LockType = locktype, LockMode = lockmode, Name = name });
		}

		public void AddEntry(ILockRequest lreq)
		{
			_givenentries.Add(new LockSelectEntry(lreq));
		}

		public LockSelectStatement WithRequests(IEnumerable<ILockRequest> arguments)
		{
			foreach (var lreq in arguments)
				AddEntry(lreq);
			return this;
		}

		//---------
		//-- writing
		//---------
		public override void Emit(StatementContext context)
		{
			context.Emit(new LockSelect(Entries));
		}

		//----------
		//-- Ordering
		//----------
		public static string BuildOrderingKey(LOCK_TYPE type, ILockRequest e)
		{
			// The key is the type as one hex digit, then the schema id for types at or above
			// LockSchema, then the table id for table locks. With type digit T, schema 3 and table
			// 7, the key is "T:00003:00007". Five-digit padding keeps string order equal to
			// numeric order for ids 0 through 99999.
			var key = ((int)type).ToString("X1");
			if ((int)LOCK_TYPE.LockSchema <= (int)type)
				key += ":" + e.SchemaID.ToString("D5");
			if (type == LOCK_TYPE.LockTable)
				key += ":" + e.TableID.ToString("D5");
			return key;
		}

		public static string BuildOrderingKey(ILockRequest e)
		{
			return BuildOrderingKey(e.LockType, e);
		}

		//---------
		//-- Grouping
		//---------
		public string BuildGroupingKey(ILockRequest e)
		{
			var type = e.LockType;
			if (!EnableTableLocks && type == LOCK_TYPE.LockTable)
				type = LOCK_TYPE.LockSchema;
			return BuildOrderingKey(type, e);
		}

		private ILockRequest BuildLockRequest(IGrouping<string, ILockRequest> grouping)
		{
			var first = grouping.First();
			// Duplicates are merged by taking the lowest enum value of their modes.
			var mode = grouping.Min(e => e.LockMode);
			// Type and ids come from the first member. Every member shares the key, so with table
			// locks enabled their ids match.
			return new LockRequestData(first.LockType, mode, first.SchemaID, first.TableID);
		}
	}
}
