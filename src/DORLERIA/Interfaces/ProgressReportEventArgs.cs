/*
 * Event arguments for start and end progress reports tied to an operation id. Instances come only
 * from the two factories: Start carries a label, while Stop leaves Label null, so a handler can
 * tell which operation ended only from OPID.
 */
using System;

namespace DORLERIA.Interfaces
{
    public class ProgressReportEventArgs : EventArgs
    {
        public ProgressReportCode Code { get; }
        public long OPID { get; }
        public string Label { get; }

        private ProgressReportEventArgs(ProgressReportCode code, long opid, string label = null)
        {
            Code = code;
            OPID = opid;
            Label = label;
        }

        public static ProgressReportEventArgs Start(long opid, string label)
        {
            return new ProgressReportEventArgs(ProgressReportCode.start, opid, label);
        }

        public static ProgressReportEventArgs Stop(long opid)
        {
            return new ProgressReportEventArgs(ProgressReportCode.end, opid, null);
        }
    }
}
