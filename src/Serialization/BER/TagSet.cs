using System.Collections.Generic;
using System;
using System.Reflection;

namespace Serialization.BER
{
	/// <summary>
	/// The TagSet is a map between tags and tag descriptors.
	/// We bascially have two tagsets: The built-in X.690 universal tags and
	/// a tag set for each "context", for instance the tags for one PKIX.
	/// </summary>
	public class TagSet
	{
		private Dictionary<Tag, TagDescriptor> _map = new Dictionary<Tag, TagDescriptor>();

		public TagSet()
		{
		}

		public TagSet(params Type[] types)
		{
			// Types are populated in order, and a later type replaces the descriptor of an equal
			// tag.
			foreach(var type in types) Populate(type);
		}

		public static TagSet Universal { get; private set ; }

		static TagSet()
		{
			// The universal set is built once, from the static fields of UniversalTags.
			Universal = new TagSet();
			Universal.Populate(typeof(UniversalTags));
		}

		/// <summary>
		/// Adds all publically available tags from the given Type.
		/// </summary>
		/// <param name="type"></param>
		public void Populate(Type type)
		{
			// grab all 'Tag' fields and associate them with a TagDescriptor
			foreach(var field in type.GetRuntimeFields())
			{
				// check field type for Tag-ness.
				var instanceType = field.FieldType;
				Tag instance = null;

				// Walks the base types, so fields declared as a Tag subclass such as X690Tag also
				// count. The walk stops at object.
				while(null!=instanceType)
				{
					if(instanceType==typeof(Tag))
					{
						instance = field.GetValue(null) as Tag;
						break;
					}
					if(instanceType==typeof(object))
						break;
					else
						instanceType = instanceType.GetTypeInfo().BaseType;
				}

				if(null!=instance)
				{
					// use descriptor attribute on field if present
					var descriptor = field.GetCustomAttribute(typeof(TagDescriptorAttribute)) as TagDescriptorAttribute;
					// A field without the attribute gets its field name and the default EncodeAs.
					if(null==descriptor)
					{
						descriptor = new TagDescriptorAttribute {
							Name = field.Name
						};
					}

					// Keyed by Tag equality. A repeated tag overwrites the earlier descriptor.
					_map[instance] = new TagDescriptor(instance, descriptor, field);
				}
			}
		}

		/// <summary>
		/// Retrieves the descriptor for the given tag.
		/// </summary>
		/// <param name="tag"></param>
		/// <returns></returns>
		public TagDescriptor GetDescriptor(Tag tag)
		{
			TagDescriptor result;
			_map.TryGetValue(tag, out result);
			return result;
		}
	}
}
