/*
 * Holds a resource table filled by Add calls and resolves {key} placeholders against it. Every map
 * access is guarded by a lock on the dictionary, so Add and the lookups can run from different
 * threads.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Common;

namespace Common.Html
{
	/// <summary>
	/// A static html-resource context that is not based on resource files. Create the
	/// instance and <code>Add((string)Id,(string)Translation)</code> entries manually.
	/// </summary>
	public class StaticHtmlResourceManager : IHtmlResourceManager
	{
		private readonly Dictionary<string, string> _map = new Dictionary<string, string>();

		public void Add(string key, string value)
		{
			// A repeated key overwrites the earlier translation.
			lock(_map) _map[key] = value;
		}

		public string TranslateResourceIdentifier(string resid)
		{
			var result = null as string;
			// A missing key leaves result null, and the caller treats null as unresolved.
			lock(_map) _map.TryGetValue(resid,out result);
			return result;
		}

		public string TranslateResources(string text)
		{
			var editted = null as string;
			if(text != null)
			{
				// The text is not escaped here. With "x" mapped to "Y", "a {x} {z}" becomes "a Y "
				// followed by the unresolved-resource span wrapping "{z}".
				editted = new Regex("\\{([a-z0-9\\.\\-_}]+)\\}", RegexOptions.IgnoreCase).Replace(
					text, m => this.EvaluateResource(m)
				);
			}
			return editted;
		}
		
		private string EvaluateResource(System.Text.RegularExpressions.Match match)
		{
			var key = match.Groups[1].Value;
			var text= null as string;
			lock(_map){
				if(!_map.TryGetValue(key, out text)){
					// The nomui class makes HtmlWriterBase skip translation inside this span.
					text = "<span class='UnresolvedResource nomui'>" + match.Value + "</span>";
				}
			}
			return text;
		}
	}
}
