/*
 * A type set assembled from other type sets plus extra individual types.
 */
using System;
using System.Collections.Generic;


namespace Common
{
	public interface ICompositeTypeSet : ITypeSet
	{
		IEnumerable<ITypeSet> GetTypeSets();
		IEnumerable<Type> GetAdditionalTypes();
	}
}
