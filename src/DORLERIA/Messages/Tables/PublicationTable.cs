/*
 * Maps publication identifiers to content keys, one row per identifier. Insert ignores null
 * arguments and keeps the first key stored for an identifier; InsertMessage takes both values from
 * a MessageResult. GetContentKey returns null when no row exists.
 */
using System.Data;
using DORLERIA.Publications.Data;
using DORLERIA.Messages.Abstract;

namespace DORLERIA.Messages.Tables
{
	public class PublicationTable : MdsDataTable
	{
		public PublicationTable() : base("Publication")
		{
			DataColumn col = Columns.Add("PublicationIdentifier",typeof(string));
			Columns.Add("ContentKey",typeof(byte[]));
			this.PrimaryKey = new DataColumn[]{col};
		}

		public void InsertMessage(MessageResult m)
		{
			Insert(m.PublicationIdentifier,m.ContentKey);
		}

		public void Insert(string pid,byte[] ckey)
		{
			if(pid!=null && ckey!=null)
			{
				DataRow existing = this.Rows.Find(pid);
				if(existing==null)
				{
					DataRow row = this.NewRow();
					row[0] = pid;
					row[1] = ckey;
					this.Rows.Add(row);
				}
			}
		}

		public byte[] GetContentKey(string pid)
		{
			byte[] result = null;
			DataRow row = this.Rows.Find(pid);
			if(row!=null)
			{
				result = (row[1] as byte[]);
			}
			return result;
		}
	}
}
