/*
 * Delegate type for a predicate that judges a change together with the sequence of name strings
 * leading to it.
 */
using System.Collections.Generic;

namespace DORLERIA.Changes
{
	public delegate bool ChangeFilter(IEnumerable<string> path, Change change);
}
