using System;

namespace Common
{
    /// <summary>
    /// Names the converter that renders a type as HTML, by type name or by type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum)]
    public class HtmlConverterBindingAttribute : Attribute
    {
        public HtmlConverterBindingAttribute()
        {
        }

        public HtmlConverterBindingAttribute(string typename)
        {
        }

        public HtmlConverterBindingAttribute(Type type)
        {
        }
    }
}
