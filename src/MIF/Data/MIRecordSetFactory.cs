/*
 * Builds MIRecordSets with descriptors from MIDescriptorFactory in four shapes: from a typed item
 * sequence, from a path and type with no items, as a single-record set with path ".", or as a
 * collection set of MICollection items. Items are copied into a new list, so later changes to the
 * source sequence are not seen.
 */
using System.Collections.Generic;
using System.Linq;
using MIF.Data.RecordSets;
using MIF.Serialization;


namespace MIF.Data
{
	public static class MIRecordSetFactory
	{
		public static MIRecordSet Create<T>(string path, IEnumerable<T> items, MIRecordSetFlags flags = MIRecordSetFlags.None)
		{
			return new MIRecordSet()
						{
							Path       = path,
							Flags      = flags,
							Descriptor = MIDescriptorFactory.Instance.GetDescriptor(typeof(T)),
							Items      = items.Cast<object>().ToList()
						};
		}

		public static MIRecordSet Create(string path, System.Type type = null, MIRecordSetFlags flags = MIRecordSetFlags.None)
		{
			// Items is left null here; callers such as CreateCollection fill it in afterwards.
			return new MIRecordSet()
						{
							Path       = path,
							Flags      = flags,
							Descriptor = MIDescriptorFactory.Instance.GetDescriptor(type)
						};
		}

		public static MIRecordSet CreateSelf<T>(T argument)
		{
			var result = new MIRecordSet();

			result.Path       = ".";
			result.Flags      = MIRecordSetFlags.SingleRecord;
			result.Descriptor = MIDescriptorFactory.Instance.GetDescriptor(typeof(T));
			result.Items      = new List<object>();
			result.Items.Add(argument);

			return result;
		}

		public static MIRecordSet CreateCollection(params MICollection[] items)
		{
			MIRecordSet result = MIRecordSetFactory.Create("Collection",
														   typeof (MICollection),
														   flags:MIRecordSetFlags.Collection);
			result.Items      = items.Cast<object>().ToList();

			return result;
		}
	}
}
