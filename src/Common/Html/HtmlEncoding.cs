using System;
using System.Text.RegularExpressions;

namespace Common.Html
{
	public static class HtmlEncoding
	{
		/// <summary>
		/// Encode text for rendering as XML content.
		/// </summary>
		public static string EncodeXmlText(string text)
		{
			// The alternation covers the five XML-special characters; each match maps to its named
			// entity, e.g. a<b becomes a&lt;b.
			return new Regex(@"\<|\>|\""|\'|\&").Replace(
				text,
				m =>
				{
					switch(m.Value)
					{
						case "<": return "&lt;"; case ">": return "&gt;"; case "\"": return "&quot;"; case "'": return "&apos;"; case "&": return "&amp;";
						default: return m.Value;
					}
				});
		}
	}
}
