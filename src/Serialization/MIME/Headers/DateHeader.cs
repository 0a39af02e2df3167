/*
 * Holds a Date header as a UTC DateTime together with a flag telling whether the value could be
 * used.
 */
using Common;
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Serialization.MIME.Headers
{
    public class DateHeader : InternetHeader
    {
        public readonly DateTime T;
        public readonly bool IsValid;
        
        public DateHeader(DateTime argument)
            : base("Date", new Rfc822DateTimeConverter().FormatDateTime(argument))
        {
            // A default DateTime is still formatted into the header text but marked invalid.
            IsValid = argument != default;
            T = argument.ToUniversalTime();
        }

        public DateHeader(string key, string value)
            : base(key, value)
        {
            // Parenthesised comments such as (UTC) are removed before parsing.
            value = new Regex(@"\([^\)]+\)").Replace(value, (e) => string.Empty);
            // No format provider is given, so the current culture applies. On failure T is left at
            // its default and IsValid is false.
            IsValid = DateTime.TryParse(value, null, DateTimeStyles.AdjustToUniversal, out T);
        }
    }
}
