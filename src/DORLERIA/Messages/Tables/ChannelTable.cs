/*
 * Keeps one row per message channel, keyed by the channel's anchor key bytes. AddChannel merges a
 * MessageChannelBinding into the table and reports whether anything changed. GetBinding turns a
 * row back into a binding. The repository list is stored as one separator-joined string and split
 * back into a list when read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Common;
using DORLERIA.Messages.Abstract;
using DORLERIA.Publications.Data;

namespace DORLERIA.Messages.Tables
{
	public class ChannelTable : MdsDataTable
	{
		public ChannelTable() : base("Channels")
		{
			DataColumn col = Columns.Add("AnchorKey",typeof(byte[]));
			col.AllowDBNull = false;

			Columns.Add("LastAttachment",typeof(System.DateTime)).DateTimeMode = DataSetDateTime.Utc;
			Columns.Add("SignerUserName",typeof(string));
			Columns.Add("AnchorKind",typeof(string));
			Columns.Add("QueueIdentifier",typeof(string));
			Columns.Add("Repositories",typeof(string));

			this.PrimaryKey = new DataColumn[]{col};
		}

		/// <summary>
		/// Returns true for a new row or when an existing row changed. On an existing row only the
		/// signer, the repository list and a later LastAttachment are updated; AnchorKind and
		/// QueueIdentifier keep their first values.
		/// </summary>
		public bool AddChannel(MessageChannelBinding binding)
		{
			bool result;

			byte[] akey = binding.AnchorKey;

			DataRow existing
				= this.Rows.Find(akey);

			if(existing!=null)
			{
				result = false;

				existing.BeginEdit();

				// A DBNull cell reads as null, so a null owner name counts as unchanged.
				if((existing["SignerUserName"] as string)!=binding.OwnerName)
				{
					existing["SignerUserName"] = binding.OwnerName;
					result = true;
				}
				// LastAttachment only moves forward: a stored 10:00 with a binding at 09:00 keeps
				// 10:00. A DBNull cell reads as DateTime.MinValue, so any later time replaces it.
				if((existing["LastAttachment"] as DateTime?).GetValueOrDefault() < binding.LastAttachment)
				{
					existing["LastAttachment"] = binding.LastAttachment;
					result = true;
				}
				string repositories = binding.Repositories?.ToSeparatorList(";");
				if((existing["Repositories"] as string)!=repositories)
				{
					existing["Repositories"] = repositories;
					result = true;
				}

				existing.EndEdit();
			}
			else
			{
				DataRow row = this.NewRow();
				row.BeginEdit();

				row["AnchorKey"] = akey;
				row["SignerUserName"] = binding.OwnerName;
				row["AnchorKind"] = binding.AnchorKind;
				row["QueueIdentifier"] = binding.QueueIdentifier;
				row["LastAttachment"] = binding.LastAttachment;
				row["Repositories"] = binding.Repositories?.ToSeparatorList( ";" );

				row.EndEdit();

				this.Rows.Add(row);

				result = true;
			}

			return result;
		}
		
		/// <summary>
		/// Unlike AddChannel, this overwrites regardless of the stored time, and it does nothing
		/// for an unknown key.
		/// </summary>
		public void SetChannelLastAttachment(byte[] anchorkey, DateTime argument)
		{
			DataRow existing = this.Rows.Find(anchorkey);
			if(existing!=null)
			{
				existing["LastAttachment"] = argument;
			}
		}

		public MessageChannelBinding GetBinding(byte[] anchorkey)
		{
			MessageChannelBinding result = null;
			DataRow row = this.Rows.Find(anchorkey);
			if(row!=null)
			{
				result = GetBinding(row);
			}
			return result;
		}

		public MessageChannelBinding GetBinding(DataRow existing)
		{
			MessageChannelBinding result
				= new MessageChannelBinding()
				{
					 AnchorKey = (existing["AnchorKey"] as byte[])
					,OwnerName = (existing["SignerUserName"] as string)
					,QueueIdentifier = (existing["QueueIdentifier"] as string)
					,LastAttachment = ReadDateTime(existing,"LastAttachment")
					,Repositories = ParseRepositoryList(existing["Repositories"] as string)
					,AnchorKind = (existing["AnchorKind"] as string)
				};
			return result;
		}

		private List<string> ParseRepositoryList(string argument)
		{
			// Splits on space, semicolon or comma and keeps empty pieces, so "a; b" yields "a",
			// "", "b". A null string stays null.
			if(argument==null) return null;
			else return argument.Split(new char[]{' ',';',','}).Select(s=>s.Trim()).ToList();
		}
	}
}
