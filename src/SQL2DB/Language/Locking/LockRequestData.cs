/*
 * Holds one immutable lock request: the lock type, the lock mode, and the schema and table ids.
 * Ids default to -1 when a lock needs none. ToString renders the request as text.
 */
using System;
using System.Text;
using Common;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;
namespace SQL2DB.Language.Locking
{
	internal class LockRequestData : ILockRequest
	{
		//-------------
		//-- Properties
		//-------------
		public LOCK_TYPE LockType { get; }
		public LOCK_MODE LockMode { get; }
		public int SchemaID { get; }
		public int TableID { get; }

		//-------------
		//-- Constructor
		//-------------
		public LockRequestData(LOCK_TYPE lockType, LOCK_MODE lockMode, int schemaID = -1, int tableID = -1)
		{
			LockType = lockType;
			LockMode = lockMode;
			SchemaID = schemaID;
			TableID = tableID;
		}

		//------------
		//-- Logic
		//------------
		public override string ToString()
		{
			var s = new StringBuilder();
			s.Append(LockType.ToString().TrimPrefix("Lock").ToUpper());
			// Only schema and table locks show ids. For a table lock with SchemaID 3 and TableID
			// 7, the part added here is " <3.7>". Database and procedure locks add nothing between
			// type and mode.
			switch (LockType)
			{
				case LOCK_TYPE.LockSchema: s.AppendFormat(" <{0}>", SchemaID); break;
				case LOCK_TYPE.LockTable: s.AppendFormat(" <{0}.{1}>", SchemaID, TableID); break;
				default: break;
			}
			s.Append(" " + LockMode.ToString().TrimPrefix("Lock").ToUpper());
			return s.ToString();
		}
	}
}
