/*
 * Stores messages one row per content key, with the default view sorted newest publication first.
 * InsertMessage adds a row from a MessageResult, or only updates the disposition when the key is
 * already present. RecordToMessage and GetMessage read rows back, and GetPublicationRecords
 * rebuilds publication records from the stored content. Some reads go by column position, so the
 * column order set in the constructor is part of the format.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DORLERIA.Publications.Data;
using DORLERIA.Messages.Abstract;

namespace DORLERIA.Messages.Tables
{
	public class MessageTable : MdsDataTable
	{
		public MessageTable() : base("Messages")
		{
			// The column order fixes the positions 0 to 20 that RecordToMessage reads by index,
			// for example Disposition at 9 and SignatureDisposition at 12. Inserting or reordering
			// a column shifts them.
			DataColumn col = Columns.Add("ContentKey",typeof(byte[]));
			col.AllowDBNull = false;

			Columns.Add("PublicationKey",typeof(byte[]));
			Columns.Add("PublicationTime",typeof(System.DateTime));
			Columns.Add("SignerUserName",typeof(string));
			Columns.Add("Recipient",typeof(string));
			Columns.Add("DisplayName",typeof(string));
			Columns.Add("Description",typeof(string));
			Columns.Add("MessageIntent",typeof(string));
			Columns.Add("CollectionURI",typeof(string));
			Columns.Add("Disposition",typeof(MessageDisposition));
			Columns.Add("LastModified",typeof(System.DateTime));
			Columns.Add("PublicationContent",typeof(byte[]));
			Columns.Add("SignatureDisposition",typeof(SignatureDisposition));
			Columns.Add("ChannelAnchorKey",typeof(byte[]));
			Columns.Add("ContentType",typeof(string));
			Columns.Add("ContentIndex",typeof(string));
			Columns.Add("RepositoryLocation",typeof(string));
			Columns.Add("PublicationIdentifier",typeof(string));
			Columns.Add("ConversationRoot",typeof(string));
			Columns.Add("InResponseTo",typeof(string));
			Columns.Add("ForwardedFrom",typeof(string));

			this.PrimaryKey = new DataColumn[]{col};

			DefaultView.Sort = "PublicationTime DESC";
		}

		/// <summary>
		/// Returns true only for a new row. For a known content key, every field except Disposition
		/// keeps its first value.
		/// </summary>
		public bool InsertMessage(MessageResult m)
		{
			bool result;

			DataRow existing = this.Rows.Find(m.ContentKey);
			if(existing!=null)
			{
				existing["Disposition"] = m.Disposition;
				result = false;
			}
			else
			{
				DataRow row = this.NewRow();
				row["ContentKey"] = m.ContentKey;
				row["PublicationKey"] = m.PublicationKey;
				row["PublicationTime"] = m.PublicationTime;
				row["SignerUserName"] = m.SignerUserName;
				row["SignatureDisposition"] = m.SignatureDisposition;
				row["Recipient"] = m.Recipient;
				row["DisplayName"] = m.DisplayName;
				row["Description"] = m.Description;
				row["MessageIntent"] = m.MessageIntent;
				row["CollectionURI"] = m.CollectionURI;
				row["Disposition"] = m.Disposition;
				row["LastModified"] = m.LastModified;
				row["PublicationContent"] = m.Record.Content;
				row["ContentType"] = m.Record.ContentType;
				row["ContentIndex"] = m.Record.ContentIndex;
				row["ChannelAnchorKey"] = m.Record.AnchorKey;
				row["RepositoryLocation"] = m.Record.RepositoryLocation;
				row["PublicationIdentifier"] = m.PublicationIdentifier;
				row["ConversationRoot"] = m.ConversationRoot;
				row["InResponseTo"] = m.InResponseTo;
				row["ForwardedFrom"] = m.ForwardedFrom;
			
				this.Rows.Add(row);

				result = true;
			}

			return result;
		}

		/// <summary>
		/// Fills the message fields by column position and skips the content, type, index, anchor
		/// and repository columns. Both dispositions go through ReadInt32, so a cell that is not a
		/// boxed int becomes 0. The DateTime casts need the cells to be set, because casting DBNull
		/// throws.
		/// </summary>
		public MessageResult RecordToMessage(DataRow row)
		{
			MessageResult m
				= new MessageResult()
				{
					 Origin = MessageOrigin.Table
					,ContentKey = (byte[])row[0]
					,PublicationKey = (byte[])row[1]
					,PublicationTime = (DateTime)row[2]
					,SignerUserName = row[3] as string
					,Recipient = row[4] as string
					,DisplayName = row[5] as string
					,Description = row[6] as string
					,MessageIntent = row[7] as string
					,CollectionURI = row[8] as string
					,Disposition = (MessageDisposition)(this.ReadInt32(row,9))
					,LastModified = (DateTime)row[10]
					,SignatureDisposition = (SignatureDisposition)(this.ReadInt32(row,12))
					,PublicationIdentifier = row[17] as string
					,ConversationRoot = row[18] as string
					,InResponseTo = row[19] as string
					,ForwardedFrom = row[20] as string
				};

			return m;
		}

		/// <summary>
		/// A lazy iterator: rows are read only as the caller enumerates. The string, byte and
		/// DateTime casts need those cells to be set. A signer name produces a single signature
		/// that carries only that user name.
		/// </summary>
		public IEnumerable<PublicationRecord> GetPublicationRecords()
		{
			foreach(DataRow row in this.Rows)
			{
				PublicationRecord record = new PublicationRecord();
				record.ContentKey = ((byte[])(row["ContentKey"]));
				record.AnchorKey = ((byte[])row["ChannelAnchorKey"]);
				record.ContentIndex = ((string)row["ContentIndex"]);
				record.ContentType = ((string)row["ContentType"]);
				record.Content = ((byte[])(row["PublicationContent"]));
				record.PublicationTime = ((DateTime)row["PublicationTime"]);

				string signerusername
					= row["SignerUserName"] as string;

				if(signerusername!=null)
				{
					PublicationSignature signature = new PublicationSignature();
					signature.UserName = signerusername;
					record.Signatures = new System.Collections.Generic.List<PublicationSignature>();
					record.Signatures.Add(signature);
				}

				yield return record;
			}
		}

		/// <summary>
		/// Returns null when the content key is not in the table.
		/// </summary>
		public MessageResult GetMessage(byte[] ckey)
		{
			MessageResult result = null;
			DataRow row = this.Rows.Find(ckey);
			if(row!=null)
			{
				result = RecordToMessage(row);
			}
			return result;
		}
	}
}
