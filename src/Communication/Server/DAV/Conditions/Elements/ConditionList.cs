/*
 * Base for nodes that hold an ordered list of child conditions, which subclasses fill through the
 * protected list.
 */
using System.Collections.Generic;
using System.Linq;

using Common;

namespace Communication.Server.DAV.Conditions.Elements
{
	public abstract class ConditionList : ConditionListElement
	{
		public IEnumerable<ConditionElement> Elements => _elements;

		public bool IsEmpty => !_elements.Any();

		protected List<ConditionElement> _elements = new List<ConditionElement>();

		protected ConditionList()
		{
		}

		/// <summary>
		/// Prints this node's ToString indented by depth spaces, then each child on its own line at
		/// depth+1; children without their own ToDebugString print unindented.
		/// </summary>
		public override string ToDebugString(int depth = 0)
		{
			string indent = new string(' ', depth);
			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			builder.Append(indent + "[" + this + "]");
			foreach (ConditionElement element in Elements)
			{
				builder.AppendLine();
				builder.Append(element.ToDebugString(depth + 1));
			}
			return builder.ToString();
		}

		/// <summary>
		/// Flattens depth-first, yielding only non-list elements, so an Invert is yielded whole
		/// rather than its inner element.
		/// </summary>
		public IEnumerable<ConditionElement> GetAll()
		{
			foreach (ConditionElement element in _elements)
			{
				if (element is ConditionList sublist)
				{
					foreach (ConditionElement subitem in sublist.GetAll())
					{
						yield return subitem;
					}
				}
				else
				{
					yield return element;
				}
			}
		}
	}
}
