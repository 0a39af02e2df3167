using System;

namespace Common
{
    /// <summary>
    /// Describes how a field or property shows as a table column: cell template, visibility,
    /// label, width and text alignment (read by the MI descriptor factory). Arguments of the long
    /// positional form that no reader uses are accepted and not kept.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ColumnDescriptorAttribute : Attribute
    {
        public string CellTemplate { get; }

        public bool IsVisibleByDefault { get; }

        public string TextAlign { get; }

        /// <summary>
        /// Column label, or a resource identifier such as "{CV.R.ActionsColumn.Label}".
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// CSS width, such as "100px", "2cm" or "70%".
        /// </summary>
        public string Width { get; set; }

        public string MappingName { get; set; }

        public bool CanRead { get; set; }

        public string DefaultWidth { get; set; }

        public ColumnDescriptorAttribute(
            string template = null,
            bool visible = true,
            string header = null,
            bool sortable = false,
            bool editable = false,
            string width = null,
            int order = 0,
            string format = null,
            string tooltip = null,
            string wtype = null,
            string style = null,
            string align = null)
        {
            CellTemplate = template;
            IsVisibleByDefault = visible;
            Label = header;
            Width = width;
            TextAlign = align;
        }
    }
}
