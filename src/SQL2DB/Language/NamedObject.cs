using SQL2DB.LogicalSchema;
using System;

namespace SQL2DB.Language
{
    /// <summary>
    ///  <para>This class object provides functionality for objects that have 
    ///   a name and optional a data type. The most important names are
    ///   named object which are calculated elsewhere but simply loaded
    ///   (i.e. plain old finite fields or variables), but also include
    ///   objects who have names with a name of a constant. This class
    ///   object will internally pack the name and / or data type into 
    ///   appropriate load instructions.</para>
    /// </summary>
    internal abstract class NamedObject: Bucket
    {
        public string Name { get; }


        /// <summary>
        ///   <para>Constructs the <see cref="NamedObject"/>.</para>
        /// </summary>
        /// <param name="name"></param>
        /// <param name="datatype"></param>
        public NamedObject(string name, IDataType? datatype = null) : base(datatype)
        {
            // The name is required; null throws, so Name is never null.
            Name = name ?? throw new ArgumentNullException();
        }

        /// <summary>
        ///   <para>Returns a debug message. This method should not be called
        ///   explicitly; it is used automatically by several debug frameworks.</para>
        /// </summary>
        /// <returns>A debug string.</returns>
        public override string ToString() => GetType().Name + "(" + Name + ")";

        /// <summary>
        ///   <para>Compares the name in this object with the parameter <paramref name="name"/>.</para>
        /// </summary>
        /// <remarks>
        ///   <para>The method will return <b>true</b> if the name is equals the parameter, ignoring
        ///     the case sensitivity of the strings.</para>
        /// </remarks>
        /// <param name="name">A name to be matched.</param>
        /// <returns>The method returns <b>true</b>, if the the parameter <paramref name="name"/>
        /// can be matched with the name in the object. Otherwise, the method will return <b>false</b>.</returns>
        public bool IsMatch(string name) => String.Compare(Name, name, true) == 0;
    }

}
