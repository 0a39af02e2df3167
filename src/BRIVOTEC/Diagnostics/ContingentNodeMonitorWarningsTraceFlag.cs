/*
 * Empty class with no base class and no members.
 */
using Common;

namespace BRIVOTEC.Diagnostics
{
    public class ContingentNodeMonitorWarningsTraceFlag
    {
    }
}
