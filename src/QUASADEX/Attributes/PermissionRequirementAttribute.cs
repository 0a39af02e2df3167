/*
 * Single-use class attribute recording one access type, stored as given without validation.
 */
using System;

namespace QUASADEX.Attributes
{
	[AttributeUsage(AttributeTargets.Class)]
	public class PermissionRequirementAttribute : Attribute
	{
		public Type AccessType { get; private set; }

		public PermissionRequirementAttribute(Type accesstype)
		{
			AccessType = accesstype;
		}
	}
}
