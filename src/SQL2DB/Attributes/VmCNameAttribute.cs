using System;
namespace SQL2DB.Attributes
{
    /// <summary>
    /// Represents VM implementation
    /// </summary>
    public class VmCNameAttribute : Attribute
    {
        // type of VM implementation
        public string CName { get; private set; }
        /// <summary>
        /// The name is stored as given; no validation is done.
        /// </summary>
        public VmCNameAttribute(string cname)
        {
            CName = cname;
        }
    }
}
