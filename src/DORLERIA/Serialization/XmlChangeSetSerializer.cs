/*
 * Converts change sets to and from XML in its own namespace. A root element carries the change
 * time, ID, author and snapshot flag, and each change becomes a nested "e" element with an
 * optional "c" content child. Stream content is written as a digest reference, never as data.
 * Reading accepts the current layout (version 11) and an older unnamespaced one (version 10),
 * whose elements may carry a whole path. WriteContext and ReadContext pass the parent container
 * and the inherited author and time down the recursion. When a repository object is supplied, it
 * is used to resolve stream content on write and is attached to stream content on read.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Common;
using Common.Xml;
using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Extensions;
using DORLERIA.Content.Streams;
using DORLERIA.Interfaces;
using DORLERIA.Streams;

namespace DORLERIA.Serialization
{
	[IncludeType(typeof(XmlAttributeExtensions))]
	public class XmlChangeSetSerializer : IChangeSetSerializer, IXmlSerializer
	{
		/// <summary>
		/// Only affects the Stream overload of Write, which creates its own XmlWriter.
		/// </summary>
		private bool _indent;
		/// <summary>
		/// When non-null, writing prefers content resolved against this repository, and stream
		/// content that is read is bound to it.
		/// </summary>
		private object _selectedrepository;

		public const string DefaultNamespaceURI = "quasadex:dorleria";
		/// <summary>
		/// Compared in ReadContent with the reader's namespace URI, a colon and the local name.
		/// </summary>
		public const string StreamContentKey = DefaultNamespaceURI + ":" + "stream";

		/// <summary>
		/// Ensures ContentFactory is initialized before any read reaches ContentFactory.Load.
		/// </summary>
		static XmlChangeSetSerializer()
		{
			ContentFactory.Initialize();
		}

		public XmlChangeSetSerializer()
		{
		}

		public XmlChangeSetSerializer(bool indent)
		{
			_indent = indent;
		}

		public XmlChangeSetSerializer(object repository, bool indent)
		{
			_selectedrepository = repository;
			_indent = indent;
		}

		//
		// writing
		//

		public void Write(ChangeSet cset, Stream stream)
		{
			// Disposing the writer flushes the XML; with default settings it does not close the
			// given stream.
			using (var writer = XmlWriter.Create(stream, new XmlWriterSettings() { OmitXmlDeclaration = true, Indent = _indent }))
			{
				Write(cset, writer);
			}
		}
			
		public void Write(ChangeSet cset, XmlWriter writer)
		{
			writer.WriteStartElement("cs", DefaultNamespaceURI);
			// Each WriteAttribute overload writes nothing for a null value, so an absent time or
			// ID produces no attribute.
			WriteAttribute(writer, "t", cset.ChangeTime);
			WriteAttribute(writer, "id", cset.ID);
			if (cset.Author != null) WriteAttribute(writer, "a", ConvertAuthor(cset.Author));
			if (cset.IsSnapshot) WriteAttribute(writer, "q", "snapshot");

			WriteElementCollection(new WriteContext(writer, cset));

			writer.WriteEndElement();
		}

		//
		// reading
		//
		
		public ChangeSet Read(Stream stream, ChangeSetReadParameters parameters = null)
		{
			ChangeSet result = null;
			XmlReader reader = null;

			if (stream.CanSeek == false) throw new ArgumentException(
				"E2982-10: " + "DORLERIA change-set serializer requires a seekable stream.");

			try
			{
				// Reading always restarts at offset 0, whatever the stream's current position;
				// this is why a seekable stream is required.
				stream.Position = 0;
				reader = XmlReader.Create(stream);
				result = Read(reader, parameters);
			}
			catch (Exception e)
			{
				// Every failure is wrapped, including format errors already raised by the inner
				// Read, with the original kept as the inner exception.
				throw new Exceptions.XmlChangeSetSerializationException(
					"E2320-02: " + "DORLERIA change-set reading error.", e);
			}
			finally
			{
				if (reader != null) reader.Dispose();
			}

			return result;
		}

		public ChangeSet Read(XmlReader reader, ChangeSetReadParameters parameters = null)
		{
			ChangeSet cset = new ChangeSet();

			// Defaults are substituted so that parameters.Author can be read without a null check.
			parameters = parameters ?? new ChangeSetReadParameters();

			reader.MoveToContent();

			var tn = "cs";
			int fileversion = 11;
			// An empty namespace means version 10 with root "h" and falls through to the name
			// check; the own namespace means version 11 with root "cs"; any other namespace is
			// rejected.
			switch (reader.NamespaceURI)
			{
				case "":
					tn = "h";
					fileversion = 10;
					goto case DefaultNamespaceURI;

				case DefaultNamespaceURI:
					if (reader.LocalName != tn) throw new Exceptions.XmlChangeSetSerializationException(
						"E2027-02: expected change-set element " + tn.Quote() +
						", found " + reader.LocalName.Quote() + ".");

					break;

				default: throw new Exceptions.XmlChangeSetSerializationException(
					"E2027-01: unsupported change-set format " + reader.NamespaceURI.Quote() + ".");
			}

			if (fileversion == 10)
			{
				// Version 10 stores the ID in the "cs" attribute, version 11 in "id".
				cset.ChangeTime = DateTimeEncoding.DecodeDetect(reader.GetAttribute("t"));
				cset.ID = reader.GetAttribute("cs");
			}
			else
			{
				cset.ChangeTime = DateTimeEncoding.DecodeDetect(reader.GetAttribute("t"));
				cset.ID = reader.GetAttribute("id");
			}

			// An author given in the parameters overrides the one stored in the document.
			cset.Author = parameters.Author ?? reader.GetAttribute("a");
			if (reader.GetAttribute("q") == "snapshot") cset.IsSnapshot = true;

			// The reader is still on the root start tag here; an empty root has no changes and is
			// simply skipped.
			if (reader.IsStartElement() && reader.IsEmptyElement == false)
			{
				// The context is built after time and author are set, so nested changes inherit
				// these values.
				var rc = new ReadContext(cset, fileversion);
				reader.ReadStartElement();
				reader.MoveToContent();

				ReadCollection(reader, cset, rc);

				reader.ReadEndElement();
			}
			else
			{
				reader.Skip();
			}

			return cset;
		}

		void IXmlSerializer.Write(object argument, XmlWriter writer)
		{
			if (argument is ChangeSet cset)
			{
				Write(cset, writer);
			}
			else throw new ArgumentException("E2027-53: XML serializer expected a change-set.");
		}

		object IXmlSerializer.Read(XmlReader reader)
		{
			// Uses default read parameters, so the stored author is kept.
			return Read(reader);
		}

		//
		// serializtion 
		//

		private void WriteElementCollection(WriteContext wc)
		{
			foreach (Change e in wc.Container.Elements)
			{
				WriteElement(wc, e);
			}
		}

		private void WriteElement(WriteContext wc, Change e)
		{
			var w = wc.Writer;

			w.WriteStartElement("e");
			w.WriteAttributeString("n", e.Name);
			// The kind is written by its enum name and parsed back with Enum.TryParse on read.
			w.WriteAttributeString("k", e.R.Kind.ToString());
			WriteAttribute(w, "i", e.Incarnation);
			WriteAttribute(w, "t", e.ChangeTime);
			if (e.R.Author != null && e.R.Author != wc.Top.Author)
			{
				//
				// Write 'author' attribute only if necessary, because it's very space consuming field... 
				// i.e. if author is the same as author of parent change-set.
				//
				WriteAuthor(wc, e.R.Author);
			}

			// Content is wrapped in a "c" element, which ReadElement allows at most once per
			// change.
			if (e.Content != null)
			{
				w.WriteStartElement("c");
				WriteContent(w, e.Content);
				w.WriteEndElement();
			}

			// Child changes are written recursively; the child context's Top still returns the
			// root change set for the author comparison above.
			WriteElementCollection(new WriteContext(wc, e));

			w.WriteEndElement();
		}

		private void WriteAuthor(WriteContext wc, object argument)
		{
			var x = ConvertAuthor(argument);
			if (x != null) wc.Writer.WriteAttributeString("a", x);
		}

		private void WriteContent(XmlWriter writer, object argument)
		{
			//
			// IStreamContent can be repository maintained and dirty content...
			//
			if (_selectedrepository != null)
			{
				// If the repository yields no content for this object, it falls through and is
				// treated like any other content.
				if (argument is IDirectedStreamContent directeds)
				{
					if (directeds.TryGetRepositoryContent(_selectedrepository, out IStreamContent repositorysc))
					{
						WriteStreamContent(writer, repositorysc);
						return;
					}
				}
			}

			if (argument is IStreamContent ss)
			{
				WriteStreamContent(writer, ss);
			}
			else if (argument is System.Xml.Serialization.IXmlSerializable serializable)
			{
				serializable.WriteXml(writer);
			}
			else throw new ArgumentException($"[{this?.ToString()}] object [{argument?.ToString()}] is not XML serializable.");
		}

		/// <summary>
		/// Only metadata is written: the digest as "sref", the size, and the source when present.
		/// </summary>
		private void WriteStreamContent(XmlWriter writer, IStreamContent sc)
		{
			writer.WriteStartElement("stream", DefaultNamespaceURI);

			if (sc.OriginalDigest != null)
			{
				writer.WriteAttributeString("sref", DigestEncoding.Encode(sc.OriginalDigest));
			}

			if (sc.FileSize != null)
			{
				writer.WriteAttributeString("size", sc.FileSize.Value.ToString());
			}

			writer.WriteOptionalAttribute("s", sc.Source);

			writer.WriteEndElement();
		}

		private void WriteAttribute(XmlWriter writer, string name, DateTime? value)
		{
			if (value.HasValue) writer.WriteAttributeString(name, DateTimeEncoding.EncodeU10(value.Value));
		}

		private void WriteAttribute(XmlWriter writer, string name, string text)
		{ 
			if (text != null) writer.WriteAttributeString(name, text);
		}

		//
		// deserialization
		//

		private void ReadCollection(XmlReader reader, IChangeContainer list, ReadContext wc)
		{
			// The loop stops at the first non-element node, normally the parent's end tag; any
			// element other than "e" at this level is an error.
			while (reader.NodeType == XmlNodeType.Element)
			{
				if (reader.LocalName != "e") throw new Exceptions.XmlChangeSetSerializationException("Unexpected element " + reader.LocalName.Quote() + ".");
				ReadElement(reader, wc);
				reader.MoveToContent();
			}
		}

		private void ReadElement(XmlReader reader, ReadContext rc)
		{
			Change e;
			bool cc = false;
			// Taken while the reader is still on the start tag; the version readers below only
			// read attributes and do not move the reader.
			bool needsEncloseElement = reader.IsStartElement() && reader.IsEmptyElement == false;

			if (rc.Version == 10)
			{
				e = ReadElementV10(reader, rc);
			}
			else
			{
				e = ReadElementV11(reader, rc);
			}

			if (needsEncloseElement)
			{
				// Inside a change, a "c" child is its content and any other element is read as a
				// nested change, added to the change built from the attributes.
				reader.ReadStartElement("e");
				reader.MoveToContent();

				var subcontext = new ReadContext(rc, e);
				while (reader.NodeType == XmlNodeType.Element)
				{
					if (reader.LocalName == "c")
					{
						if (cc) throw new Exceptions.XmlChangeSetSerializationException("Multiple content elements are not allowed.");
						e = e.WithContent(ReadContent(reader));
						cc = true;
					}
					else
					{
						ReadElement(reader, subcontext);
					}
					reader.MoveToContent();
				}
				reader.ReadEndElement();
			}
			else
			{
				reader.Skip();
			}
		}

		private Change ReadElementV11(XmlReader reader, ReadContext rc)
		{
			var name = reader.GetAttribute("n");

			// Without an "a" attribute the change takes the context author, which is always the
			// change set's author.
			var author = reader.GetAttribute("a") ?? rc.Author;

			// An unknown or missing kind leaves the template at the enum's default value, because
			// TryParse assigns default on failure.
			Enum.TryParse(reader.GetAttribute("k"), out Template template);

			var changetime = DateTimeEncoding.DecodeDetect(reader.GetAttribute("t"));

			var incarnation = DateTimeEncoding.DecodeDetect(reader.GetAttribute("i"));

			var radical = new ChangeRadical(template, incarnation, changetime, null, author, 0);

			var result = new Change(name, radical);
			// The change is attached to its parent before its children or content are read.
			rc.Parent.AddElement(result);

			return result;
		}

		private Change ReadElementV10(XmlReader reader, ReadContext wc)
		{
			//
			// deprecated v10 compatibility: one element may carry an entire relative path.
			//
			var names = PathBuilder.Parse(reader.GetAttribute("rn")).ToArray();
			// A path of three names becomes three nested changes: the first two of kind directory,
			// the last of the element's own kind.
			var n = names.Length;
			if (n == 0)
			{
				throw new Exception("invalid v10 changeset.");
			}

			var changetimes = ConvertTimesV10(reader.GetAttribute("t"), n);
			var incarnations = ConvertTimesV10(reader.GetAttribute("i"), n);

			var k = reader.GetAttribute("k");
				
			// old code v10 codes conversion
			if (k == "set") k = "attribute";
			if (k == "unset") k = "delete";
			if (k == "contact") k = "directory";

			// Any other unparsable text again leaves the default template.
			Enum.TryParse(k, out Template kind);

			Change result = null;

			for (int i = 0; i < n; i++)
			{
				var radical = new ChangeRadical(
					i + 1 == n ?
					kind :
					Template.directory)
					.WithChangeTime(changetimes[i])
					.WithIncarnation(incarnations[i]);

				// A segment without its own time takes the context time, which is the parent
				// change's time or the change set's time.
				if (radical.ChangeTime == null)
				{
					radical = radical.WithChangeTime(wc.ChangeTime);
				}

				result = new Change(names[i], radical);

				wc.Parent.AddElement(result);

				// Each segment becomes the parent of the next, and the deepest change is returned,
				// so content and nested elements attach to the last path segment.
				wc = new ReadContext(wc, result);
			}

			return result;
		}

		/// <summary>
		/// Times are ";"-separated and aligned from the end. Example: "t1;t2" with n = 3 gives
		/// [null, t1, t2]. More items than n throws.
		/// </summary>
		private DateTime?[] ConvertTimesV10(string slist, int n)
		{
			DateTime?[] list = new DateTime?[n];
			foreach (string item in slist.Split(';').Reverse())
			{
				if (--n < 0) throw new Exception("bad changeset v10 format.");
				list[n] = DateTimeEncoding.DecodeDetect(item);
			}
			return list;
		}

		private object ReadContent(XmlReader reader)
		{
			reader.ReadStartElement("c");
			reader.MoveToContent();

			// Example: the stream element in the own namespace yields the same text as
			// StreamContentKey; any other key is passed to ContentFactory.
			var key = reader.NamespaceURI + ':' + reader.LocalName;

			object result;

			if (StreamContentKey.Equals(key))
			{
				result = ReadStreamContent(reader);
			}
			else
			{
				result = ContentFactory.Load(reader);
			}

			// The content reader must leave the reader past its own element, so that the next node
			// is the end of "c".
			reader.MoveToContent();
			reader.ReadEndElement();

			return result;
		}

		private object ReadStreamContent(XmlReader reader)
		{
			IStreamContent result;

			var oriref = DigestEncoding.Decode(reader.GetAttribute("sref"));

			// A stream reference is unusable without its digest, so a missing or undecodable
			// "sref" is rejected.
			if (oriref == null) throw new Exceptions.XmlChangeSetSerializationException(
				"E2135-23: " + "DORLERIA metadata XML stream-content" +
				" is missing digest field.");

			var source = reader.GetAttribute("s");

			#region temporary stream v10 - compatibility

			var tm = reader.GetAttribute("tm");

			if (tm != null)
			{
				// "tm" holds space-separated flags. With "ec0" or "f" present, the source is
				// rebuilt as the flags followed by the base32 forms of the "m0" and "tref" digests
				// that are present, and a separate "s" attribute is then rejected as ambiguous.
				var a = tm.Split(' ');

				var ec0 = a.Contains("ec0");
				var f = a.Contains("f");

				// "ref" + base32 transform digests.
				var temporaryref = DigestEncoding.Decode(reader.GetAttribute("tref"));
				var transform0 = DigestEncoding.Decode(reader.GetAttribute("m0"));

				if (ec0 || f)
				{
					if (source != null) throw new Exception("ambigous arguments to stream content.");

					List<string> specs = new List<string>();

					if (ec0) specs.Add("ec0");
					if (f) specs.Add("f");
					if (transform0 != null) specs.Add(transform0.ToBase32());
					if (temporaryref != null) specs.Add(temporaryref.ToBase32());

					source = specs.ToSeparatorList(" ");
				}
			}

			#endregion

			long? length = null;

			// A missing or non-numeric size leaves the length unknown instead of failing.
			if (long.TryParse(reader.GetAttribute("size"), out var l)) length = l;

			// ignore reader contents...
			reader.Skip();

			// Skip above also moves past the stream element, so ReadContent then finds the closing
			// "c" tag.
			result = new StaticStreamContent(
				oriref,
				length,
				source);

			if (_selectedrepository != null) result = StreamContentExtensions.WithRepository(result, _selectedrepository);

			return result;
		}

		/// <summary>
		/// Null gives null, a string is used as is, an IChangeSetAuthor gives its Name, and any
		/// other type throws.
		/// </summary>
		public static string ConvertAuthor(object argument)
		{
			if (argument == null) return null;
			if (argument is string str) return str;
			if (argument is IChangeSetAuthor cca) return cca.Name;
			throw new ArgumentException("E2027-04: " + "XML serializer did not support [Author] argument [" + argument?.ToString() + "].");
		}

		//
		// helper types
		//
		private class WriteContext
		{
			private readonly ChangeSet _cset;
			public readonly WriteContext Parent;
			public readonly XmlWriter Writer;
			public readonly IChangeContainer Container;

			/// <summary>
			/// Only the root context holds the change set; nested contexts walk their Parent chain
			/// up to it.
			/// </summary>
			public ChangeSet Top
			{
				get
				{
					if (Parent != null) return Parent.Top;
					return _cset;
				}
			}

			public WriteContext(XmlWriter writer, ChangeSet cset)
			{
				_cset = cset;
				Writer = writer;
				Container = cset;
			}

			public WriteContext(WriteContext parent, Change change)
			{
				Parent = parent;
				Writer = parent.Writer;
				Container = change;
			}
		}

		private class ReadContext
		{
			public readonly int Version;
			public readonly object Author;
			/// <summary>
			/// Used as the fallback time for version 10 segments; a child context copies the time
			/// of its change, so nested segments inherit it.
			/// </summary>
			public DateTime? ChangeTime;
			public readonly IChangeContainer Parent;

			public ReadContext(ChangeSet cs, int version)
			{
				Parent = cs;
				ChangeTime = cs.ChangeTime;
				Version = version;
				Author = cs.Author;
			}

			public ReadContext(ReadContext parent, Change change)
			{
				Version = parent.Version;
				Parent = change;
				ChangeTime = change.ChangeTime;
				// The author is copied from the parent context, not from the change, so every
				// level inherits the change set's author.
				Author = parent.Author;
			}
		}
	}
}
