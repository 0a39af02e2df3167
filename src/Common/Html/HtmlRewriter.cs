/*
 * Feeds XML nodes or an HTML fragment string into an IHtmlWriter as element, text and space calls.
 * WriteFragmentHtmlText reads the string as an XML fragment and loads each top-level element into
 * an XmlDocument. Every element is passed to WriteRecurse, which turns it into a typed element via
 * HtmlElementFactory and recurses into the children inside the writer's Start scope.
 * HtmlWriterBase calls back into this class to render translated resource text as markup.
 */
using System.Xml;
using System.IO;

namespace Common.Html
{
	/// <summary>
	/// Rewrite raw HTML as source text, or as Xml Data DOM object, using an IHtmlWriter
	/// as sink. This allows translation.
	/// </summary>
	public class HtmlRewriter
	{
		public void WriteXmlNodeList(IHtmlWriter writer, XmlNodeList argument)
		{
			foreach(XmlNode node in argument) WriteXmlNode(writer,node);
		}

		public void WriteXmlNode(IHtmlWriter writer, XmlNode e)
		{
			this.WriteRecurse(writer, e, null);
		}

		public void WriteFragmentHtmlText(IHtmlWriter writer, string htmltext)
		{
			XmlDocument root = null;
			using(var r = new StringReader(htmltext))
			{
				var settings = new XmlReaderSettings();
				settings.ConformanceLevel = ConformanceLevel.Fragment;
				// Fragment conformance allows several top-level elements and loose text, e.g. "Hi
				// <b>x</b>!".
				using(var rx = XmlReader.Create(r,settings))
				{
					while(rx.Read())
					{
						switch(rx.NodeType)
						{
							case XmlNodeType.Element:
								if(root==null)
								{
									root = new XmlDocument();
									root.PreserveWhitespace = true;
								}
								// ReadSubtree limits loading to the current element, and Load
								// replaces the previous content, so one XmlDocument is reused for
								// each top-level element.
								root.Load(rx.ReadSubtree());
								if(root.DocumentElement != null) this.WriteXmlNode(writer, root.DocumentElement);
								break;
							case XmlNodeType.Text:
								writer.Write(rx.Value, HtmlTextKind.plain);
								break;
							case XmlNodeType.Whitespace:
								// Insignificant whitespace collapses to a single raw space, while
								// significant whitespace below keeps its exact text.
								writer.WriteSpace();
								break;
							case XmlNodeType.SignificantWhitespace:
								writer.Write(rx.Value, HtmlTextKind.plain);
								break;
						}
					}
				}
			}
		}

		private void WriteRecurse(IHtmlWriter writer, XmlNode e, string nsuri)
		{
			if(e is XmlText || e is XmlWhitespace || e is XmlSignificantWhitespace)
			{
				// Text is written as plain, so it passes through the writer's resource translation
				// again.
				writer.Write(e.Value, HtmlTextKind.plain);
			}
			else if(e is XmlElement)
			{
				// The container returned by Start brackets the children, so each child is written
				// inside its parent element.
				using(writer.Start(HtmlElementFactory.CreateFromTag(e.LocalName, e.Attributes)))
				{
					this.WriteXmlNodeList(writer, e.ChildNodes);
				}
			}
			else if(e is XmlDocument) { 
				var dx = (XmlDocument)e; if(dx.DocumentElement != null) this.WriteXmlNode(writer, dx.DocumentElement);
			}
			else
			{
				// Comments, CDATA sections and other node types are dropped with only this
				// warning.
				Log.Warning("W2102-14: HTML node-type [" + e.GetType().Name + "] was ignored.");
			}
		} 
		
	}
}
