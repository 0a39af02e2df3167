/*
 * Delegate that decides whether a given Type is selected.
 */
using System;


namespace Common
{
	public delegate bool TypeSelector(Type type);
}
