/*
 * Internal ITypeSet that returns a one-element static array holding IDatabaseTestUtility, and
 * returns that same array on every call.
 */
using Common.Testing;
using System;
using System.Collections.Generic;

namespace Common.Configuration
{
	internal class CommonTestingTypeSet : ITypeSet
	{
		private static readonly Type[] _types = new Type[]
		{
			typeof(IDatabaseTestUtility)
		};

		public IEnumerable<Type> GetTypes()
		{
			return _types;
		}
	}
}
