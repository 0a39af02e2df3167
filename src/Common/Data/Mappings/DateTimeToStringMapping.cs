/*
 * Formats a date-time column with the round-trip "O" pattern and keeps the provider's Kind, so a
 * zone suffix appears only for UTC or Local values; NULL gives null.
 */
using System;
using System.Data;

namespace Common.Data.Mappings
{
    public class DateTimeToStringMapping : Mapping
    {
        public override object ReadValue(IDataReader reader)
        {
            string value = null;

            if (!reader.IsDBNull(Index))
                value = reader.GetDateTime(Index).ToString("O");

            return value;
        }
    }
}
