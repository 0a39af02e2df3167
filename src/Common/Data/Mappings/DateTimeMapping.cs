/*
 * Reads a date-time column and keeps its ticks but marks its kind as UTC; a NULL gives null.
 */
using System;
using System.Data;

namespace Common.Data.Mappings
{
    public class DateTimeMapping : Mapping
    {
        public override object ReadValue(IDataReader reader)
        {
            object value;

            if (reader.IsDBNull(Index))
            {
                value = null;
            }
            else
            {
                DateTime dt = reader.GetDateTime(Index);
                // Only the Kind changes: a value read as 10:00 with Kind Unspecified stays 10:00
                // and is now marked UTC, with no time-zone shift.
                dt = new DateTime(dt.Ticks, DateTimeKind.Utc);
                value = dt;
            }

            return value;
        }
    }
}
