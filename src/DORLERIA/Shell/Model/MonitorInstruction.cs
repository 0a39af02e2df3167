/*
 * Prints a snapshot of the I/O context monitor: the total and currently active operation counts,
 * read from its shared instance.
 */
namespace DORLERIA.Shell.Model
{
    using Attributes;
    using Abstract;

    using Common;
    using DORLERIA.Streams.Diagnostics;

    using System.Collections.Generic;

    [CommandName("monitor")]
    internal class MonitorInstruction : InstructionModel
    {

        public static MonitorInstruction Parse(IEnumerable<string> tokens)
        {

            return new MonitorInstruction()
            {
            };
        }
        public override void Execute(IInstructionContext ic)
        {
            // The two counters are read one after the other, so they do not come from a single
            // instant.
            var monitor = new {
                TotalNumberOfOperations = IoContextMonitor.Instance.TotalNumberOfOperations,
                NumberOfActiveOperations = IoContextMonitor.Instance.NumberOfActiveOperations,
            };

            ic.Print(ObjectDebugFormatter.ToDebugString(monitor), Common.LogSeverity.unspecified);
        }
    }
}
