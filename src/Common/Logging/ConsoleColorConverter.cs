/*
 * Picks the console color for a log severity by running threshold tests from top to bottom, so the
 * first threshold the severity meets decides the color. A severity that meets none of them and
 * matches none of the three exact cases keeps the console's current foreground color.
 */
using System;
using static System.Console;

namespace Common.Logging
{
    public static class ConsoleColorConverter
    {
        public static ConsoleColor LogSeverityToConsoleColor(LogSeverity severity)
        {
            ConsoleColor retval;
            // The three equality checks further down are reached only by severities that fail
            // every >= test above them.
            if (severity >= LogSeverity.except){retval = ConsoleColor.Red;}
            else if (severity >= LogSeverity.warning){retval = ConsoleColor.Yellow;}
            else if (severity >= LogSeverity.cache){retval = ConsoleColor.Green;}
            else if (severity >= LogSeverity.confer){retval = ConsoleColor.White;}
            else if (severity >= LogSeverity.thread){retval = ConsoleColor.Magenta;}
            else if (severity >= LogSeverity.test){retval = ConsoleColor.Cyan;}
            else if (severity >= LogSeverity.basic){retval = ConsoleColor.DarkGray;}
            else if (severity == LogSeverity.network){retval = ConsoleColor.DarkGray;}
            else if (severity == LogSeverity.forward){retval = ConsoleColor.DarkGray;}
            else if (severity == LogSeverity.restraint){retval = ConsoleColor.DarkRed;}
            else retval = ForegroundColor;
            return retval;
        }
    }
}
