using System;

namespace DORLERIA.Converters
{
    /// <summary>
    /// Maps well known repository resource names to actual file system locations.  Returns unchanged resource names
    /// otherwise.
    /// </summary>
    public static class BuiltInResourceMapper
    {
        /// <summary>
        /// The check ignores case, but TranslateResourceName matches exactly, so "Default.CSS" is
        /// reported as a resource yet returned unchanged.
        /// </summary>
        public static Boolean IsResourceName(String filename)
        {
            var basename = filename.ToLower();
            if (basename == @"default.css" || basename == @"logo-small.svg") return true;
            return false;
        }

        /// <summary>
        /// Names that are not listed come back unchanged.
        /// </summary>
        public static String TranslateResourceName(String name)
        {
            switch (name)
            {
                case @"default.css":
                    name = @"AONDAVListingStyle.css"; break;

                case @"logo-small.svg":
                    name = @"AONDAVLogoSmall.svg"; break;
            }
            return name;
        }
    }
}
