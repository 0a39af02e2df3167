using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DRATAVEL.Converters
{
   /// <summary>
   /// Quota and capacity texts of vouchers: a number with an optional unit, "b", "kb", "mb",
   /// "gb" or "tb" (powers of 1000, any case); a capacity may end in "y" for a year, so that
   /// "1gby" is one gigabyte kept for one year.
   /// </summary>
   public static class CapacityConverter
   {
      private static readonly Regex Pattern = new Regex(@"^\s*(\d+)\s*(?:([kmgt]?)b)?(y?)\s*$", RegexOptions.IgnoreCase);

      private const long SecondsPerYear = 365L * 24 * 60 * 60;

      /// <summary>
      /// The quota in bytes.
      /// </summary>
      public static long ParseQuota(string text)
      {
         var match = Match(text, "quota");
         if (match.Groups[3].Length != 0)
         {
            throw new FormatException("E4960-03: quota " + text + " has no time unit.");
         }
         return GetBytes(match);
      }

      /// <summary>
      /// The capacity in byte-seconds; a capacity without "y" is given in byte-seconds already.
      /// </summary>
      public static long ParseCapacity(string text)
      {
         var match = Match(text, "capacity");
         long bytes = GetBytes(match);
         return match.Groups[3].Length != 0 ? checked(bytes * SecondsPerYear) : bytes;
      }

      private static Match Match(string text, string what)
      {
         var match = Pattern.Match(text ?? "");
         if (!match.Success)
         {
            throw new FormatException("E4960-02: " + what + " " + text + " was not understood.");
         }
         return match;
      }

      private static long GetBytes(Match match)
      {
         long value = long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
         int exponent = "kmgt".IndexOf(char.ToLowerInvariant(match.Groups[2].Value.FirstOrDefault('b'))) + 1;
         for (int k = 0; k < exponent; k++)
         {
            value = checked(value * 1000);
         }
         return value;
      }
   }
}
