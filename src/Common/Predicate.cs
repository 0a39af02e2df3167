/*
 * Non-generic predicate delegate that tests an untyped item and returns a bool.
 */
using System;


namespace Common
{
	public delegate bool Predicate(object item);
}
