using System;
using System.Linq;
using System.Reflection;

using Common;

using QUASADEX.Commands.Database;

namespace QUASADEX.Database
{
	/// <summary>
	/// Describes a record type as a record set: one column per member marked [ColumnDescriptor],
	/// in declared order; members without it are left out.
	/// </summary>
	public static class RecordSetDescriptorFactory
	{
		public static RecordSetDescriptor GetDescriptor(Type type)
		{
			return new RecordSetDescriptor
			{
				DataSetName = type.Name,
				Columns = type.GetDataMembersInDeclaredOrder()
					.Select(m => new { Member = m, Attribute = m.Info.GetCustomAttribute<ColumnDescriptorAttribute>() })
					.Where(e => e.Attribute != null)
					.Select(e => new ColumnDescriptor
					{
						Name = e.Member.Name,
						Label = e.Attribute.Label,
						CellTemplate = e.Attribute.CellTemplate,
						Width = e.Attribute.Width,
						IsVisibleByDefault = e.Attribute.IsVisibleByDefault,
					})
					.ToList()
			};
		}
	}
}
