/*
 * Turns anchor data into a policy key and normalizes keyword text so that equal keywords compare
 * equal.
 */
using DORLERIA.Interfaces;
using System;
using System.Text.RegularExpressions;

namespace DORLERIA.Converters
{
    public class AnchorDataConverter
    {
        public static byte[] ConvertToPolicyKey(AnchorData data) => data.Unique;
        
        public static String NormalizeKeyword(String argument, Boolean isCaseSensitive)
        {
            if (String.IsNullOrWhiteSpace(argument))
                throw new ArgumentException($"E5153-01: keyword text required.");

            argument = argument.Trim();
            // Each whitespace run, including tabs and newlines, becomes one space. For example, "
            // Red \t Fox " becomes "Red Fox", and then "red fox" when the comparison is
            // case-insensitive.
            argument = Regex.Replace(argument, @"\s+", m => " ");

            if (!isCaseSensitive)
                argument = argument.ToLower();

            return argument;
        }
    }
}
