/*
 * Holds a class name and a resource identifier, both stored exactly as given and both publicly
 * settable after construction.
 */
using System;

namespace QUASADEX.Attributes.HTML
{
	public class HtmlTableEmptyRecordSourceAttribute : Attribute
	{
		public string ClassName { get; set; }

		public string ResourceIdentifier { get; set; }

		public HtmlTableEmptyRecordSourceAttribute(string className, string resourceIdentifier)
		{
			ClassName = className;
			ResourceIdentifier = resourceIdentifier;
		}
	}
}
