/*
 * Leaf condition wrapping a CodedURL; its debug text is the URL in angle brackets, indented by
 * depth spaces.
 */
namespace Communication.Server.DAV.Conditions.Elements
{
	public class StateToken : SimpleConditionListElement
	{
		public CodedURL Value { get; private set; }

		public StateToken(CodedURL curl) => Value = curl;

		internal StateToken(string key) => Value = new CodedURL(key);

		public override string ToDebugString(int depth = 0) => new string(' ', depth) + "<" + Value?.ToString() + ">";
	}
}
