/*
 * Leaf condition holding an entity tag's raw text; ToString doubles inner quotes, so abc prints as
 * ["abc"].
 */
using System;

using Common;
using Common.Tokens;

namespace Communication.Server.DAV.Conditions.Elements
{
	public class EntityTag : SimpleConditionListElement
	{
		public string Value { get; private set; }

		internal EntityTag(Common.Tokens.Token token)
		{
			Value = token.Value;
		}
		public override string ToString() => "[\"" + Value.Replace("\"", "\"\"") + "\"]";
	}
}
