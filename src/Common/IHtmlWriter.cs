using System.Collections.Generic;
using Common.Html;

namespace Common
{
	/// <summary>
	/// Chooses how Write treats text: plain is entity-encoded, raw is written as is.
	/// </summary>
	public enum HtmlTextKind
	{
		/// <summary>
		/// Plain text; perform HTML entity translation
		/// </summary>
		plain,
		/// <summary>
		/// Itext; replace resource identifier within context
		/// </summary>
		itext,
		/// <summary>
		/// Raw text; pass through
		/// </summary>
		raw
	}

	public interface IHtmlWriter
	{
		/// <summary>
		/// Ancestors of the current element, as opened by Begin.
		/// </summary>
		IEnumerable<HtmlElement> Anchestors { get; }
		IHtmlResourceManager ResourceManager { get; set; }

		/// <summary>
		/// Every Begin must be paired with an End for the same element before Finish.
		/// </summary>
		HtmlElement Begin(HtmlElement element);
		/// <summary>
		/// Begins the element and returns a scope whose Dispose ends it.
		/// </summary>
		HtmlContainer Start(HtmlElement element);
		void Write(string text, HtmlTextKind tkind = HtmlTextKind.plain);
		void WriteSpace();
		void End(HtmlElement element);
		void Finish();
	}
}
