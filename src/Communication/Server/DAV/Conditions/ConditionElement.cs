/*
 * Root of the condition tree's node types; by default the plain and debug text show only the
 * runtime type name, and debug text ignores depth.
 */
using Common;
using Common.ParserFramework;
using Common.Tokens;

using Elements = Communication.Server.DAV.Conditions.Elements;
using Rules = Communication.Server.DAV.Conditions.Rules;

namespace Communication.Server.DAV.Conditions
{
	public abstract class ConditionElement
	{
		public override string ToString() => GetType().Name;

		public virtual string ToDebugString(int depth = 0) => "[" + GetType().Name + "]";
	}
}
