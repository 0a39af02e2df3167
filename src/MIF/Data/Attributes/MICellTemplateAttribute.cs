/*
 * Marks a field with a cell template key, such as "segment-name" or "tag-list".
 */
using System;

namespace MIF.Data.Attributes
{
	public class MICellTemplateAttribute : Attribute
	{
		public string TemplateKey { get; }

		public MICellTemplateAttribute(string templatekey)
		{
			TemplateKey = templatekey;
		}
	}
}
