using Common;

namespace DORLERIA.Streams
{
    /// <summary>
    /// The text form of a locator kept as the Source of stream content: "~" and the serialized
    /// locator in base32.
    /// </summary>
    public static class LocatorFormatter
    {
        public static string ToSourceString(IStreamLocator locator)
        {
            return "~" + Base32Encoding.GetString(new LocatorSerializer().SerializeToArray(locator));
        }

        /// <summary>
        /// Null for a source of another form; the repository stands for locators that name none.
        /// </summary>
        public static IStreamLocator FromSourceString(string source, IRepositoryLocator repository = null)
        {
            if (source == null || !source.StartsWith("~"))
            {
                return null;
            }
            return new LocatorFactory(repository).Load(Base32Encoding.GetBytes(source.Substring(1)));
        }
    }
}
