/*
 * Describes paging, sorting and property filters for reading messages; WithFilter appends filters
 * and returns the same instance, so calls can be chained.
 */
#region Using directives

using System.Collections.Generic;

#endregion

namespace DORLERIA.Publications.Data;

public class MessageReadingParameters
{
	public int Offset;
	public int Fetch;
	public string SortingKey;
	public bool Descending;

	public List<MessageReadingFilter> Filters;

	public MessageReadingParameters WithFilter(string property, string value)
	{
		// Creates the list on first use, so callers can chain filters without setting Filters
		// first.
		Filters = Filters ?? new List<MessageReadingFilter>();
		Filters.Add(new MessageReadingFilter { Property = property, Value = value });
		return this;
	}
}

public class MessageReadingFilter
{
	public string Property;
	public string Value;
}
