/*
 * Renders the rows of one or more ADO.NET result sets as a fixed-width text table. The width and
 * alignment of each column are chosen from the field type when a result set's first row is read.
 * Every row is then written as cells separated by "|", and each set ends with a row count.
 * PrintCommandResults runs a command, builds the text and passes it to the overridable
 * OutputRecord, which logs it by default.
 */
using System;
using System.Data;
using Common;
using System.Text;

namespace SQL2DB.Client
{
    /// <summary>
    /// Utility class to convert ADO.NET query data into a text dump.
    /// </summary>
    public class DataResultTextPrinter
    {
        /// <summary>
        /// Returns the number of rows over all result sets, not the number of sets.
        /// </summary>
        public int PrintCommandResults(IDbCommand cmd)
        {
            var builder = new StringBuilder();
            var count = CommandResultsToString(builder, cmd);
            OutputRecord(builder.ToString());
            return count;
        }

        public int CommandResultsToString(StringBuilder sb, IDbCommand cmd)
        {
            // The reader is disposed here, so callers that pass a command never hold it.
            using (var reader = cmd.ExecuteReader())
            {
                return CommandResultsToString(sb, reader);
            }
        }

        /// <summary>
        /// The do/while handles the first result set before NextResult is called, so a reader with
        /// just one set is still printed.
        /// </summary>
        public int CommandResultsToString(StringBuilder sb, IDataReader reader)
        {
            var total = 0;

            do
            {
                var rowcount = 0;
                // Despite its name, true here means the layout for this result set has not been
                // built yet.
                var headerwritten = true;
                var widths = (ColumnLayout[])null;
                var nfields = -1;

                while (reader.Read())
                {
                    // Layouts are built from the first row, so an empty result set prints only its
                    // "0 row(s)" line.
                    if (headerwritten)
                    {
                        headerwritten = false;
                        nfields = reader.FieldCount;
                        widths = new ColumnLayout[nfields];
                        for (var j = 0; j < nfields; j++)
                        {
                            Type t = reader.GetFieldType(j);
                            var name = reader.GetName(j);
                            var cwidth = widths[j] = new ColumnLayout();

                            // Integers are right-aligned in 7 characters, dates take 27, strings
                            // 24 and every other type 32.
                            if (t == typeof(Int32) || t == typeof(Int64))
                            {
                                cwidth.RightAlign = true;
                                cwidth.Width = 7;
                            }
                            else if (t == typeof(DateTime))
                            {
                                cwidth.Width = 27;
                            }
                            else if (t == typeof(string))
                            {
                                cwidth.Width = 24;
                            }
                            else
                            {
                                cwidth.Width = 32;
                            }
                        }
                    }

                    for (var j = 0; j < reader.FieldCount; j++)
                    {
                        var v = reader.GetValue(j);

                        var cwidth = widths[j];
                        var s = "NULL";

                        // Both null and DBNull print as "NULL", padded like any other value.
                        if (v != null && v != DBNull.Value)
                        {
                            var ba = v as Byte[];
                            if (ba != null)
                            {
                                s = ba.ToHex(0, int.MaxValue);
                            }
                            else if (v is DateTime)
                            {
                                s = ((DateTime)v).ToString("O");
                            }
                            else
                            {
                                s = v.ToString();
                            }
                            // Long values are cut to fit exactly: a 30-character string in a
                            // 24-wide column becomes its first 21 characters plus "...".
                            if (s.Length > cwidth.Width)
                            {
                                s = s.Substring(0, cwidth.Width - 3) + "...";
                            }
                        }
                        // Padding makes each cell exactly Width characters, so the "|" separators
                        // line up from row to row.
                        if (cwidth.RightAlign)
                        {
                            s = s.PadLeft(cwidth.Width);
                        }
                        else
                        {
                            s = s.PadRight(cwidth.Width);
                        }
                        sb.Append("|");
                        sb.Append(s);
                    }
                    sb.AppendFormat("|\n");

                    ++total;
                    ++rowcount;
                }

                // A blank line, the count for this set and another blank line separate one result
                // set from the next.
                sb.AppendFormat("\n{0} row(s)\n\n", rowcount);
                headerwritten = true;
            }
            while (reader.NextResult());

            return total;
        }

        class ColumnLayout
        {
            public bool RightAlign;

            public int Width;
        }

        /// <summary>
        /// User function to consume the report.
        /// </summary>
        protected virtual void OutputRecord(string line)
        {
            // Override this to send the report somewhere other than the debug log.
            Log.Debug("{0}", line);
        }
    }
}
