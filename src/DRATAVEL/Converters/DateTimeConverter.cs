using System;

namespace DRATAVEL.Converters
{
   public static class DateTimeConverter
   {
      /// <summary>
      /// Gives a repository timestamp in UTC, the way the database and the backup file keep it:
      /// a local time is converted, a time of unspecified kind (as the database returns it) is
      /// taken as UTC, so the same instant compares equal from either source.
      /// </summary>
      public static DateTime NormalizeTimestamp(DateTime value)
      {
         switch (value.Kind)
         {
            case DateTimeKind.Local:
               return value.ToUniversalTime();
            case DateTimeKind.Unspecified:
               return DateTime.SpecifyKind(value, DateTimeKind.Utc);
            default:
               return value;
         }
      }
   }
}
