using DORLERIA.Serialization;
using Common;
using Common.Xml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace DORLERIA.Changes
{
	/// <summary>
	/// A Snapshot represents the amalgamation state of a Chain,
	/// i.e. all the Change entities in its patthway, united into
	/// a single ChangeSet which contains no duplicates.
	/// 
	/// A Snapshot contains optional metadata identifying the
	/// aggregation point, the composition date and time, and
	/// all point from which the next additions will be made.
	/// </summary>      
	public class Snapshot : IXmlSerializable
	{
		/// <summary>
		/// The ContentKey, or sref, provides identity for a Snapshot.
		/// It acts as the identity for a Snapshot.
		/// </summary>
		public byte[] ContentKey { get; set; }

		/// <summary>
		/// The Heads points to all the Change records in the Chain 
		/// which can be followed to acquire the remaining entries 
		/// to complete a Chain.  The Snapshot ChangeSet contains 
		/// in-scope Changes for all the dependencies specified in Heads.
		/// the greater protocol.
		/// </summary>
		public Head[] Heads { get; set; }

		/// <summary>
		/// The SnapshotTime is the time, in UTC at which the logical 
		/// Snapshot was written to the interchange. It is not 
		/// intended for use as an accurate time.
		/// </summary>
		public DateTime SnapshotTime { get; set; }

		/// <summary>
		/// The Label is an attribution, offered by the process which 
		/// committed the Snapshot, so that it may be identified, such as the
		/// Set Name, which generated the operations found in the snapshot.
		/// Free form application purpose.
		/// </summary>
		public string Label { get; set; }

		/// <summary>
		/// An optional attribution which can be unqiuely specified
		/// for a given composition, which is not unique itself.
		/// </summary>
		public object Author { get; set; }

		/// <summary>
		/// The Locator identifies the whereabouts of the Snapshot with 
		/// relation to the ContentKey.  Solely used to indicate that the 
		/// sref identity is available separite to the current interchange,
		/// Free form application purpose.
		/// </summary>
		public string Locator { get; set; }

		/// <summary>
		/// Implemented to satisy the interface, actually no schema offered.
		/// </summary>
		/// <returns></returns>
		/// <exception cref="NotSupportedException"></exception>
		public XmlSchema GetSchema()
		{
			// No schema is defined, so any caller asking for one gets this exception.
			throw new NotSupportedException();
		}

		/// <summary>
		/// Called internally by XmlSerializer framework
		/// Reads a Snapshot from XmlReader
		/// </summary>
		/// <param name="reader"></param>
		public void ReadXml(XmlReader reader)
		{
			var heads = new List<Head>();
			// The attributes must be read while the reader is still on the snapshot start element,
			// before ReadStartElement moves past it.
			ContentKey = reader.GetAttributeBinary("sref", true);
			SnapshotTime = reader.ReadAttributeDateTime("ts");
			Label = reader.GetOptionalAttribute("label");
			Author = reader.GetOptionalAttribute("a");
			Locator = reader.GetOptionalAttribute("l");
			// An empty element has no heads. Skip moves past it, and Heads still ends up as an
			// empty array.
			if (reader.IsStartElement() && !reader.IsEmptyElement)
			{
				reader.ReadStartElement();
				while (true)
				{
					// This skips whitespace and comments. The loop stops at the first node that is
					// not an element, normally the closing tag.
					reader.MoveToContent();
					if (reader.NodeType != System.Xml.XmlNodeType.Element) break;
					// Other child elements are skipped whole rather than rejected.
					if (reader.LocalName == "head")
					{
						var head = new Head();
						head.SourceID = reader.GetAttributeBinary("id", false);
						head.Start = reader.GetAttributeBinary("start", false);
						head.Current = reader.GetAttributeBinary("current", true); // this attribute does not appear if unknown
						// Only the exact value "1" counts. A missing attribute means false, which
						// matches the writer.
						head.IsTerminated = (reader.GetAttribute("terminated")=="1"? true : false); 
						// The success flag is ignored. LastUpdate keeps whatever the call writes
						// to it.
						DateTimeEncoding.TryDecodeU10(reader.GetAttribute("tlast"), out head.LastUpdate);
						// All attributes must be read before Skip moves past this element and any
						// children it has.
						reader.Skip();
						heads.Add(head);
					}
					else
					{
						reader.Skip();
					}
				};
				reader.ReadEndElement();
			}
			else
			{
				reader.Skip();
			}

			// After a read, Heads is never null.
			Heads = heads.ToArray();
		}

		/// <summary>
		/// Called internally by XmlSerializer framework
		/// Writes a Snapshot to XmlWriter
		/// </summary>
		/// <param name="writer"></param>
		public void WriteXml(XmlWriter writer)
		{
			// Attributes must be written before any head child element, because XmlWriter does not
			// allow them after content.
			writer.WriteStartElement("snapshot");
			writer.WriteAttributeBinary("sref", ContentKey, true);
			writer.WriteAttributeDateTime("ts", SnapshotTime);
			// Null values are left out rather than written empty.
			if (Label != null) writer.WriteAttributeString("label", Label);
			// Author goes out as a converted string and reads back as that string, not as the
			// original object.
			if (Author != null) writer.WriteAttributeString("a", XmlChangeSetSerializer.ConvertAuthor(Author));
			if (Locator != null) writer.WriteAttributeString("l", Locator);
			// Null Heads writes no head elements and reads back as an empty array.
			if (Heads != null)
			{
				foreach (var item in Heads)
				{
					writer.WriteStartElement("head");
					writer.WriteAttributeBinary("id", item.SourceID, false);
					writer.WriteAttributeBinary("start", item.Start, false);
					writer.WriteAttributeBinary("current", item.Current, true); 
					if (item.IsTerminated) 
					{
						writer.WriteAttributeString("terminated", "1");
					}
					// tlast is always written, even when LastUpdate holds its default value.
					writer.WriteAttributeString("tlast", DateTimeEncoding.EncodeU10(item.LastUpdate));
					writer.WriteEndElement();
				}
			} 
			writer.WriteEndElement();
		}
	}
}
