/*
 * Per-submission options: a preferred output format and a flag that bypasses filtering, with Clone
 * giving a shallow copy.
 */
namespace Common.Logging
{
    public class LogMessageSubmitOptions
    {
        public LogPrinterFormat Format = LogPrinterFormat.Default;
        public bool NoFilter = false;

        /// <summary>
        /// An explicit format wins, then this object's Format, then Log.DefaultFormat, which may
        /// itself be Default; unlike the extension method, this does not map Default to minimal.
        /// </summary>
        internal LogPrinterFormat GetEffective(LogPrinterFormat format)
        {
            if (format == LogPrinterFormat.Default)
            {
                if (this.Format == LogPrinterFormat.Default)
                    return Log.DefaultFormat;

                return this.Format;
            }

            return format;
        }

        internal LogMessageSubmitOptions Clone()
        {
            return (LogMessageSubmitOptions)this.MemberwiseClone();
        }
    };
}
