using System;

namespace Common
{
    /// <summary>
    /// Names the converter that renders a type as HTML, by type name or by type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum)]
    public class HtmlConverterBindingAttribute : Attribute
    {
        public string ConverterTypeName { get; }

        public Type ConverterType { get; }

        public HtmlConverterBindingAttribute()
        {
        }

        public HtmlConverterBindingAttribute(string typename)
        {
            ConverterTypeName = typename;
        }

        public HtmlConverterBindingAttribute(Type type)
        {
            ConverterType = type;
        }
    }
}
