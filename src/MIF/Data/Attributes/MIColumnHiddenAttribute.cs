/*
 * A parameterless marker attribute, placed on fields such as TypeIdentifier and CommandLine.
 */
using System;

namespace MIF.Data.Attributes
{
	public class MIColumnHiddenAttribute : Attribute
	{
		public MIColumnHiddenAttribute()
		{
		}
	}
}
