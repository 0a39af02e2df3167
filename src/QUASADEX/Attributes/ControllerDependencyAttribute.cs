/*
 * Repeatable class attribute that records one controller type per use, so a class can declare
 * several dependencies by stacking it.
 */
using System;

namespace QUASADEX.Attributes
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class ControllerDependencyAttribute : Attribute
	{
		public Type ControllerType { get; private set; }

		public ControllerDependencyAttribute(Type type)
		{
			ControllerType = type;
		}
	}
}
