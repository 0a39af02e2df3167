/*
 * Class or enum attribute whose constructors take nothing, a type name string or a Type, and pass
 * each straight on to Common.HtmlConverterBindingAttribute.
 */
using System;

namespace QUASADEX.Attributes
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum)]
	public class HtmlConverterAttribute : Common.HtmlConverterBindingAttribute
	{
		public HtmlConverterAttribute()
		{
		}

		public HtmlConverterAttribute(string typename)
			: base(typename)
		{
		}

		public HtmlConverterAttribute(Type type)
			: base(type)
		{
		}
	}
}
