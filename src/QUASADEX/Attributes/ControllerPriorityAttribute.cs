/*
 * Single-use class attribute carrying one integer priority, stored unchanged from the constructor
 * argument and read-only afterwards.
 */
using System;

namespace QUASADEX.Attributes
{
	[AttributeUsage(AttributeTargets.Class)]
	public class ControllerPriorityAttribute : Attribute
	{
		public int Priority { get; private set; }

		public ControllerPriorityAttribute(int priority)
		{
			Priority = priority;
		}
	}
}
