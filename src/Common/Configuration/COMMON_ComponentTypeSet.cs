/*
 * Supplies a fixed list of types through ITypeSet; the list is built once in a static array, and
 * GetTypes hands out that same array on every call.
 */
namespace Common.Configuration
{
    using Common.Configuration;
    using Common.Data;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Class defines the core types for <b>Common</b>.
    /// </summary>
    /// <seealso cref="ITypeSet" />
    internal class COMMON_ComponentTypeSet : ITypeSet
    {
        /// <summary>
        /// The entries include other type-set classes as well as ordinary types, and they are not
        /// expanded here; open generic definitions such as WaitableEventTask&lt;&gt; and
        /// OrderedSet&lt;&gt; are listed without type arguments.
        /// </summary>
        private static readonly Type[] _types = 
        {
            typeof(CommonExtensionsTypeSet),
            typeof(CommonHtmlTypeSet),
            typeof(CommonNBTypeSet),
            typeof(CommonTypeSet),
            typeof(CommonXmlTypeSet),

            typeof(CommonTestingTypeSet),

            typeof(NameValueCollectionExtensions),
            typeof(NameValueParser),
            typeof(TypeCacheBase),
            typeof(ObjectDebugFormatter),
            typeof(Common.Exceptions.ServiceBusyException),
            typeof(ColumnDescriptorAttribute),
            typeof(DataSetDescriptorAttribute),
            typeof(Stateful.WaitableEventAsyncResult),
            typeof(Stateful.StatefulObject),
            typeof(Stateful.StatefulStream),
            typeof(Stateful.WaitableEventTask<>),
            typeof(Collections.OrderedSet<>),
            typeof(ObjectNumberFactory),
            typeof(ConcatenatedStream),
        };

        /// <inheritdoc/>
        public IEnumerable<Type> GetTypes()
        {
            // The caller gets the shared static array itself rather than a copy.
            return _types;
        }
    }
}
