/*
 * Holds a single read-only text string; no AttributeUsage restricts where it may be applied.
 */
using System;

namespace QUASADEX.Attributes
{
	public class HelpDescriptionAttribute : Attribute
	{
		public string Text { get; private set; }

		public HelpDescriptionAttribute(string text)
		{
			Text = text;
		}
	}
}
