/*
 * Parses a lock list such as "SCHEMA s SHARED DATABASE". Each DATABASE, SCHEMA or PROCEDURE
 * keyword starts an entry, and the first token of any other kind ends the list and is left unread.
 */
using Common;
using SQL2DB.Language.Locking;
using SQL2DB.PhysicalSchema;
using SQL2DB.Tokens;
using System;

namespace SQL2DB.Language.Syntax
{
	class Vmls1LockSelectSyntax : ISQLSyntax
	{
		public object Parse(ISQLParserContext reader)
		{
			LockSelectStatement result = new();
			while (true)
			{
				bool istarget = true;
				string reference = null;
				// The keyword text is captured before the keyword is consumed, so that it can name
				// the lock type.
				string ltn = reader.Current.Value;
				var lm = LOCK_MODE.LockExclusive;
				switch (reader.Current)
				{
					case DATABASE:
						reader.Read();
						break;
					case SCHEMA:
						reader.Read();
						// SCHEMA and PROCEDURE take the value of the following token as the object
						// name, while DATABASE has no name.
						reference = reader.Read().Value;
						break;
					case PROCEDURE:
						reader.Read();
						reference = reader.Read().Value;
						break;
					case TABLE:
						throw new NotSupportedException("E4410-27: lock type " + reader.Current.Value + " was not supported.");
					default:
						istarget = false;
						break;
				}

				if (!istarget)
					break;

				// The lock type is the LOCK_TYPE member named "Lock" plus the keyword, matched
				// ignoring case; SCHEMA, for example, is looked up as LockSCHEMA.
				if (!Enum.TryParse("Lock" + ltn, true, out LOCK_TYPE lt))
				{
					throw new ArgumentException("E4410-28: lock type " + ltn.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not accepted.");
				}

				// An optional EXCLUSIVE or SHARED follows, and without one the entry is exclusive.
				switch (reader.Current)
				{
					case EXCLUSIVE: lm = LOCK_MODE.LockExclusive; reader.Read(); break;
					case SHARED:    lm = LOCK_MODE.LockShared;    reader.Read(); break;
				}
				result.AddEntry(lt, lm, reference);
			}

			return result;
		}
	}
}
