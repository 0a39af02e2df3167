/*
 * Base DataTable for the message tables with lenient readers: a date before year 1600 reads as the
 * default DateTime, and an integer reads as 0 when the cell is not a boxed int, DBNull included.
 */
using System;
using System.Data;

namespace DORLERIA.Messages.Abstract
{
	public abstract class MdsDataTable : DataTable
	{
		public MdsDataTable(string name) : base(name)
		{
		}

		protected DateTime ReadDateTime(DataRow existing, string colname)
		{
			DateTime result = (DateTime)(existing[colname]);

			if(result.Year<1600)
			{
				result = new DateTime();
			}

			return result;
		}

		protected int ReadInt32(DataRow row,int colindex)
		{
			int result = 0;
			object o = row[colindex];
			if(o is int)
			{
				int k = (int)o;
				result = k;
			}
			return result;
		}

		protected int ReadInt32(DataRow row,string name)
		{
			int result = 0;
			object o = row[name];
			if(o is int)
			{
				int k = (int)o;
				result = k;
			}
			return result;
		}
	}
}
