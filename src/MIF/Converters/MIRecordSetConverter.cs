/*
 * Turns a record set whose descriptor names a CLR record type into an untyped one. In the untyped
 * set each record is an MIRecord holding its field values in descriptor order. The descriptor
 * argument may be a Type, which is resolved through MIDescriptorFactory, or an MIRecordDescriptor;
 * anything else, null included, throws. Sets without a record type are returned unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using MIF.Data;
using MIF.Data.RecordSets;
using MIF.Reader;
using MIF.Serialization;

namespace MIF.Converters
{
	public class MIRecordSetConverter
	{
		private static MIColumn CloneUnTyped(MIColumn c)
		{
			var result = c.Clone();
			result.Accessor = null;				// accessor can't be serialized.  It must be reaquired by reflection.
			return result;
		}

		public static MIRecordSet MakeUnTyped(MIRecordSet argument)
		{
			MIRecordSet result;
			var         descriptor = NormalizeDescriptor(argument.Descriptor);

			if (descriptor.RecordType is {} type)
			{
				result = new MIRecordSet();
				result.Path       = argument.Path;
				result.Flags      = argument.Flags;
				result.TotalCount = argument.TotalCount;
				result.Offset     = argument.Offset;
				result.Items      = new List<object>();

				var d = new MIRecordDescriptor();
				// The untyped descriptor keeps only an identifier; when none was set, the type's
				// assembly-qualified name stands in.
				d.TypeIdentifier  = descriptor.TypeIdentifier ?? type.AssemblyQualifiedName;
				d.Fields          = descriptor.Fields.Select(CloneUnTyped).ToList();

				result.Descriptor = d;

				foreach (var record in argument.Items)
				{
					var untyped        = new MIRecord();
					      untyped.Fields = new List<object>();

					foreach (var field in descriptor.Fields)
					{
						// Values are read column by column from the typed record, so
						// untyped.Fields lines up by index with d.Fields.
						untyped.Fields.Add(MIRecordReader.ReadFieldValue(type, field, record));
					}

					result.Items.Add(untyped);
				}
			}
			else
			{
				result = argument;
			}

			return result;
		}

		public static MIRecordDescriptor NormalizeDescriptor(object argument)
		{
			MIRecordDescriptor result;

			if (argument is System.Type type)
			{
				result = MIDescriptorFactory.Instance.GetDescriptor(type);
			}
			else if (argument is MIRecordDescriptor descriptor)
			{
				result = descriptor;
			}
			else throw new ArgumentException($"E4106-37: MI record descriptor argument [{argument}] was not accepted.");

			return result;
		}
	}
}
