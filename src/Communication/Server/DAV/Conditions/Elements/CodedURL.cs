/*
 * Mutable text of a URL assembled from tokens: Extend appends and Prepend prepends a token's value
 * in place, returning the same object so rules can chain calls.
 */
using Common;
using Common.Tokens;

namespace Communication.Server.DAV.Conditions.Elements
{
	public class CodedURL
	{
		private string _text;

		public string Key => _text;

		internal CodedURL(Token token)
		{
			_text = token.Value;
		}

		internal CodedURL(string key)
		{
			_text = key;
		}

		public override string ToString() => _text;

		internal CodedURL Extend(Token token)
		{
			_text = _text + token.Value;
			return this;
		}

		internal CodedURL Prepend(Token token)
		{
			_text = token.Value + _text;
			return this;
		}
	}
}
