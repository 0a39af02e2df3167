namespace Serialization.S4450.TagMap
{
    /// <summary>
    /// Delegate to be assigned if an binarymap handles value read explicitly.
    /// </summary>
    /// <param name="context">Context calling function.</param>
    /// <param name="element">Element to read from the binary reader.</param>
    /// <returns>Value from reader.</returns>
    public delegate object ElementRead(SerializationContext context, TagMap.Element element);

    /// <summary>
    /// Delegate to be assigned when a binarymap handles a value write explicitly.
    /// </summary>
    /// <param name="context">Context calling function.</param>
    /// <param name="element">Element to read.</param>
    /// <param name="value">Value to write to the binary writer.</param>
    public delegate void ElementWrite(SerializationContext context, TagMap.Element element, object value);
}
