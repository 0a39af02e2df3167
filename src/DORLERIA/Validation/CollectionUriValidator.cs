/*
 * Checks collection URI strings in three ways: a boolean test, a conversion to an absolute Uri,
 * and a check that returns the original string unchanged. Blank input is accepted only when
 * optional is true and yields null. Otherwise missing or malformed input throws ArgumentException,
 * and each case has its own code.
 */
using System;

namespace DORLERIA.Validation
{
    public static class CollectionUriValidator
    {
        public static bool IsValidCollectionURI(String argument, bool optional = false)
        {
            bool result = false;

            // Only null counts as absent here, so an empty or blank string goes to TryCreate and
            // gives false even when optional is true.
            if (argument == null)
            {
                result = optional;
            }
            else if (Uri.TryCreate(argument, UriKind.Absolute, out Uri uri))
            {
                result = true;
            }

            return result;
        }

        public static Uri NormalizeCollectionURI(String argument, bool optional = false)
        {
            Uri result;

            if (String.IsNullOrWhiteSpace(argument))
            {
                if (!optional)
                {
                    throw new ArgumentException("E4533-01: collection-uri required.");
                }

                result = null;
            }
            else if (!Uri.TryCreate(argument, UriKind.Absolute, out result))
            {
                throw new ArgumentException("E4339-08: collection-uri malformed.");
            }

            return result;
        }

        public static String ValidateCollectionURI(String argument, bool optional = false)
        {
            String result;

            if (String.IsNullOrWhiteSpace(argument))
            {
                if (!optional)
                {
                    throw new ArgumentException("E4533-05: collection-uri required.");
                }

                result = null;
            }
            else if (IsValidCollectionURI(argument))
            {
                result = argument;
            }
            else
            {
                throw new ArgumentException("E4499-02: collection-uri malformed.");
            }

            return result;
        }
    }
}
