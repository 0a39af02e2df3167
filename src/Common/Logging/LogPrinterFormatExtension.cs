/*
 * Resolves Default to Log.DefaultFormat, or to minimal when that is Default too; any other format
 * is returned unchanged.
 */
namespace Common.Logging
{
    public static class LogPrinterFormatExtension
    {
        public static LogPrinterFormat GetEffective(this LogPrinterFormat format)
        {
            return format == LogPrinterFormat.Default
                ? Log.DefaultFormat == LogPrinterFormat.Default ? LogPrinterFormat.minimal : Log.DefaultFormat
                : format;
        }
    }
}
