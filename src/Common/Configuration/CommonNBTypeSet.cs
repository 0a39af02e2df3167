/*
 * Lazily yields three NB stream types through ITypeSet: the reader and writer interfaces and their
 * extension class.
 */
using System;
using System.Collections.Generic;

namespace Common.Configuration
{
	public class CommonNBTypeSet : ITypeSet
	{
		public IEnumerable<Type> GetTypes()
		{
			yield return typeof(INBReader);
			yield return typeof(INBWriter);
			yield return typeof(NBStreamExtensions);
		}
	}
}
