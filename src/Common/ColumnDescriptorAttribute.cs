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
        public string CellTemplate { get; private set; }

        public bool IsVisibleByDefault { get; private set; }

        public string TextAlign { get; }

        /// <summary>
        /// Column label, or a resource identifier such as "{CV.R.ActionsColumn.Label}".
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// CSS width, such as "100px", "2cm" or "70%".
        /// </summary>
        public string Width { get; set; }

        /// <summary>
        /// The cell template under another name (the positional form's first argument).
        /// </summary>
        public string MappingName { get => CellTemplate; set => CellTemplate = value; }

        /// <summary>
        /// Whether the column shows by default, under another name.
        /// </summary>
        public bool CanRead { get => IsVisibleByDefault; set => IsVisibleByDefault = value; }

        /// <summary>
        /// The width under another name.
        /// </summary>
        public string DefaultWidth { get => Width; set => Width = value; }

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
