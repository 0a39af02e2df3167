/*
 * Enumerates a set of types; base of composite type sets.
 */
using System;
using System.Collections.Generic;


namespace Common
{
	public interface ITypeSet
	{
		IEnumerable<Type> GetTypes();
    }
}
