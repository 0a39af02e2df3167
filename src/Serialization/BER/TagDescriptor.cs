/*
 * Pairs a tag with a name, an encoding format and the reflected field that declared it, so tag
 * lookups can return this metadata.
 */
using System;
using System.Reflection;

namespace Serialization.BER
{
	public class TagDescriptor
	{
		public Tag Tag;
		public string Name;
		public FieldInfo DefinitionField;
		public TagDataFormat EncodeAs;

		public TagDescriptor(Tag tag, TagDescriptorAttribute attribute, FieldInfo field)
		{
			this.Tag = tag;
			// An attribute without a Name falls back to the field's own name.
			this.Name = attribute.Name ?? field.Name;
			this.DefinitionField = field;
			this.EncodeAs = attribute.EncodeAs;
		}

		public object GetCustomAttribute(Type type)
		{
			return null==DefinitionField ? null : DefinitionField.GetCustomAttribute(type);
		}
	}

	public class TagDescriptorAttribute : Attribute
	{
		public string Name;
		public TagDataFormat EncodeAs;

		public TagDescriptorAttribute()
		{
		}
	}
}
