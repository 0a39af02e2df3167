/*
 * Builds a RecordSetDescriptor from XML: the root element supplies the header, the data set name
 * and the defaults for every column, and each Column child in the recordset namespace becomes a
 * ColumnDescriptor. Column attributes are matched to the descriptor's data members by name and
 * type, and then the root defaults are applied. The defaults are held in protected properties set
 * by ParseXml, so ConvertColumn relies on running after them within the same ParseXml call.
 */
using System.Linq;
using System.Reflection;
using System.Xml;

using Common;
using Common.Xml;

using QUASADEX.Commands.Database;

namespace QUASADEX.Database
{
	public class RecordSetDescriptorParser
	{
		protected string LabelTemplate { get; private set; }

		protected bool IsVisibleByDefault { get; private set; }

		protected bool IsSortableByDefault { get; private set; }

		public RecordSetDescriptor ParseResource(Assembly assembly, string filename)
		{
			var doc = new XmlDocument();
			// The resource is loaded into a new document and parsed by a fresh parser, so the
			// default properties of this instance are left unchanged.
			using (var stream = assembly.GetResourceStream(filename))
			{
				doc.Load(stream);
			}

			return new RecordSetDescriptorParser().ParseXml(doc.DocumentElement);
		}

		public RecordSetDescriptor ParseXml(XmlElement root)
		{
			var nsmgr = new XmlNamespaceManager(root.OwnerDocument.NameTable);
			// Columns are selected through the u prefix, so Column elements in any other namespace
			// are ignored.
			nsmgr.AddNamespace("u", "quasadex:p3757-02:recordset");

			var descriptor = new RecordSetDescriptor
			{
				Header = root.ReadAttributeString("Header", true, null),
				DataSetName = root.ReadAttributeString("DataSetName", true, null)
			};

			LabelTemplate = root.ReadAttributeString("LabelTemplate", true, null);
			IsVisibleByDefault = root.ReadAttributeBoolean("IsVisibleByDefault", true, false);
			IsSortableByDefault = root.ReadAttributeBoolean("IsSortableByDefault", true, false);
			descriptor.Columns = root.SelectNodes("u:Column", nsmgr).OfType<XmlElement>().Select(ConvertColumn).ToList();

			return descriptor;
		}

		private ColumnDescriptor ConvertColumn(XmlElement e)
		{
			var descriptor = new ColumnDescriptor();
			foreach (var p in descriptor.GetType().GetDataMembers())
			{
				// Only string, bool and int members are filled; a missing attribute gives null,
				// false or 0, and members of any other type keep their initial values.
				if (p.Type == typeof(string))
				{
					p.SetValue(descriptor, e.ReadAttributeString(p.Name, true, null));
				}
				else if (p.Type == typeof(bool))
				{
					p.SetValue(descriptor, e.ReadAttributeBoolean(p.Name, true, false));
				}
				else if (p.Type == typeof(int))
				{
					p.SetValue(descriptor, (int)e.ReadAttributeLong(p.Name, true, 0L));
				}
			}

			if (descriptor.Label == null && LabelTemplate != null)
			{
				// Each $ is replaced by the column name; for example, the template "Col_$" with
				// Name "Id" gives "Col_Id". An explicit Label is kept as it is.
				descriptor.Label = LabelTemplate.Replace("$", descriptor.Name);
			}

			// The root default applies only when the column has no IsVisibleByDefault attribute of
			// its own, so an explicit false on the column is kept.
			if (IsVisibleByDefault && !e.HasAttribute("IsVisibleByDefault"))
			{
				descriptor.IsVisibleByDefault = true;
			}

			// The sortable default is applied regardless of the column's own attributes.
			if (IsSortableByDefault)
			{
				descriptor.IsSortable = true;
			}

			return descriptor;
		}
	}
}
