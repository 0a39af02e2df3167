/*
 * Parameterless marker attribute that may be placed only on properties and fields; it carries no
 * data.
 */
using System;

namespace QUASADEX.Attributes
{
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class CommandDelegationAttribute : Attribute
	{
		public CommandDelegationAttribute()
		{
		}
	}
}
