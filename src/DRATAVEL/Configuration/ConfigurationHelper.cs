/*
 * Loads and saves a parameters object as the appSettings of a configuration file, matching each
 * data member to the setting with the same name. A null filename falls back to default.config.
 * Loading ignores a missing file unless a filename was given and is required. Apply accepts only
 * string members.
 */
using Common;
using System.Collections.Specialized;

namespace DRATAVEL.Configuration
{
    public static class ConfigurationHelper
    {
        //
        // Private constants...
        //
        private const string FileNameDefault = "default.config";

        /// <summary>
        /// Returns a fresh parameters object. If the file is absent and either filename is null or
        /// required is false, the object comes back with no settings applied; for example,
        /// LoadConfigurationParameters(null) with no default.config present does not throw.
        /// </summary>
        public static CUBEConfigurationParameters LoadConfigurationParameters(string filename, bool required = true)
        {
            //
            // Normalize filename input...
            //
            var normalized = NormalizeFileName(filename);

            //
            // Return instance...
            //
            var result = new CUBEConfigurationParameters();

            if (File.Exists(normalized))
            {
                //
                // Load...
                //
                var document = new ConfigurationDocument();
                // Each present setting overwrites the matching member; members with no setting
                // keep their initial values.
                document.Load(normalized);

                //
                // Apply...
                //
                Apply(result, document.AppSettings);
            }
            else if (filename != null && required)
            {
                throw new FileNotFoundException($"E4637-69: configuration file {normalized.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not found.");
            }

            //
            // Returns...
            //
            return result;
        }

        private static string NormalizeFileName(string filename) => filename ?? FileNameDefault;

        /// <summary>
        /// Compares each member with a newly created document, not with the file already on disk,
        /// and writes the file only if at least one value differs.
        /// </summary>
        public static void SaveConfigurationParameters(string filename, CUBEConfigurationParameters p)
        {
            //
            // changed?
            //
            var updated = false;

            //
            // Normalize filename input...
            //
            var normalized = NormalizeFileName(filename);

            var document = new ConfigurationDocument();

            foreach (var field in p.GetType().GetDataMembers())
            {
                // Every data member is cast to string, so a member holding a non-string value
                // throws here before anything is saved.
                var value = (string)field.GetValue(p);

                if (document.AppSettings[field.Name] != value)
                {
                    document.AppSettings[field.Name] = value;
                    updated = true;
                }
            }

            if (updated) document.Save(normalized);
        }

        /// <summary>
        /// Settings that are missing (null) leave their member untouched. A setting that is present
        /// for a non-string member throws, and any members handled before it have already been set.
        /// </summary>
        public static void Apply(object result, NameValueCollection settings)
        {
            foreach (var field in result.GetType().GetDataMembers())
            {
                var value = settings[field.Name];

                if (value != null)
                {
                    //
                    // Parse
                    //
                    if (field.Type == typeof(string))
                    {
                        field.SetValue(result, value);
                    }
                    else
                    {
                        throw new NotSupportedException($"E4572-11: unsupported parameter type [{field.Type.FullName}].");
                    }
                }
            }
        }
    }
}
