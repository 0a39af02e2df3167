/*
 * Supplies a fixed set of nine extension classes through ITypeSet; GetTypes is an iterator, so
 * each enumeration yields the same nine types again in the listed order.
 */
using System;
using System.Collections.Generic;

namespace Common.Configuration
{
	public class CommonExtensionsTypeSet : ITypeSet
	{
		public IEnumerable<Type> GetTypes()
		{
			yield return typeof(ServiceProviderExtensions);
			yield return typeof(RuntimeAssemblyExtensions);
			yield return typeof(NBStreamExtensions);
			yield return typeof(StringExtensions);
			yield return typeof(StreamExtensions);
			yield return typeof(PathBuilderExtensions);
			yield return typeof(TypeExtensions);
			yield return typeof(ExceptionExtensions);
			yield return typeof(IEnumerableExtensions);
		}
	}
}
