/*
 * Parameterless marker attribute limited to properties and fields.
 */
using System;

namespace QUASADEX.Attributes
{
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class SerializationExcludeAttribute : Attribute
	{
		public SerializationExcludeAttribute()
		{
		}
	}
}
