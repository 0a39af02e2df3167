/*
 * Parameterless marker attribute limited to classes and, by default, applicable at most once per
 * class.
 */
using System;

namespace QUASADEX.Attributes
{
	[AttributeUsage(AttributeTargets.Class)]
	public class TrustCoercionAttribute : Attribute
	{
		public TrustCoercionAttribute()
		{
		}
	}
}
