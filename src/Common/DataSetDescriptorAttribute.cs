using System;

namespace Common
{
    /// <summary>
    /// Describes a class as a data set (a table of its instances); its arguments are not read yet.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DataSetDescriptorAttribute : Attribute
    {
        public DataSetDescriptorAttribute(string header, string labeltemplate, bool isvisiblebydefault)
        {
        }
    }
}
