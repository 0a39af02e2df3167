/*
 * Holds four diagnostic shell commands: trace switches trace flags on or off, communication prints
 * the communication monitor's status, statistics prints performance counters, and diagnostic-log
 * prints the log settings. All but trace ignore their arguments and only format and print state
 * kept by other components.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Common.Collections;
using Communication.Monitoring; 
using DORLERIA.Changes;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common.Statistics;
using DORLERIA.Extensions;

namespace DORLERIA.Shell.Model
{
	[CommandName("trace")] internal class DiagnosticTraceInstruction : InstructionModel
	{
		public OrderedSet<string> FlagsToEnable { get; }
		public OrderedSet<string> FlagsToDisable { get; }

		public static DiagnosticTraceInstruction Parse(IEnumerable<string> tokens)
		{
			// Flags follow the most recent mode switch, starting in enable mode: "trace a
			// --disable b --enable c" enables a and c and disables b. Unknown dash tokens are
			// skipped without error.
			var clear = false;
			var diagnosticTrace = new DiagnosticTraceInstruction();
			foreach (var token in tokens)
			{
				if (token.StartsWith("-"))
				{
					switch (token)
					{
						case "-c":
						case "--clear":
						case "--disable":
							clear = true;
							continue;
						case "--enable":
							clear = false;
							continue;
					}

					continue;
				}

				if (clear)
					diagnosticTrace.FlagsToDisable.Add(token);
				else
					diagnosticTrace.FlagsToEnable.Add(token);
			}

			return diagnosticTrace;
		}
		public DiagnosticTraceInstruction()
		{
			FlagsToEnable = new OrderedSet<string>();
			FlagsToDisable = new OrderedSet<string>();
		}
		public override void Execute(IInstructionContext ic)
		{
			// Enabling runs first, so a flag named in both lists is handled last by the disable
			// call.
			ic.SetTraceFlags(true, FlagsToEnable.ToArray());
			ic.SetTraceFlags(false, FlagsToDisable.ToArray());
		}
	}

	[CommandName("communication", "comms")]
	internal class DiagnosticCommunicationInstruction : InstructionModel
	{
		public static DiagnosticCommunicationInstruction Parse(IEnumerable<string> tokens)
		{
			return new DiagnosticCommunicationInstruction();
		}

		public override void Execute(IInstructionContext ic)
		{
			var status = GetCommunicationMonitorStatusAsText();
			ic.Print(status);
		}
		private string GetCommunicationMonitorStatusAsText()
		{
			// Each monitored endpoint gets one line: # marks a failed one, protocol, location and
			// actor are left-aligned in fixed columns, and the error message is blank when there
			// is none.
			return CommunicationMonitor.Status
				.Select(s => $"D5115-07: {(s.IsFailed ? "#" : " ")}|" +
					$"{s.Protocol,-5}|{s.Location,-50}|{s.Actor,-50}|{s.Error?.Message}")
				.ToSeparatorList("\n");
		}
	}

	[CommandName("statistics", "stats")]
	public class DiagnosticStatisticsInstruction : InstructionModel
	{
		public static DiagnosticStatisticsInstruction Parse(IEnumerable<string> tokens)
		{
			return new DiagnosticStatisticsInstruction();
		}

		public override void Execute(IInstructionContext ic)
		{
			var r = GetPerformanceCountersAsText();
			ic.Print(r);
		}
		private string GetPerformanceCountersAsText()
		{
			// Counters are sorted by event key; the count is padded to 6 characters and the
			// average duration shown with six decimals in a 12-character column.
			return PerformanceMonitor.Instance.GetStatus()
				.OrderBy(s => s.EventKey)
				.Select(e => $"D5043-06: {e.EventKey,-50}|{e.Count,6}|{e.AverageDuration,12:0.000000}")
				.ToSeparatorList("\n");
		}
	}

	[CommandName("diagnostic-log", "log")] internal class DiagnosticLogInstruction : InstructionModelAsync
	{
		public static DiagnosticLogInstruction Parse(IEnumerable<string> tokens)
		{
			return new DiagnosticLogInstruction();
		}

		/// <summary>
		/// Prints the log settings of the shell: the lowest severity that is logged and where the
		/// log is forwarded to (none when forwarding is off).
		/// </summary>
		public override System.Threading.Tasks.Task ExecuteAsync(IInstructionContext ic)
		{
			var log = new {
				Common.Logging.LogContext.Default.MinimumSeverity,
				ic.Parent.LogDestination,
			};

			ic.Print(ObjectDebugFormatter.ToDebugString(log), LogSeverity.unspecified);
			// Nothing is awaited, so an already completed task is returned.
			return System.Threading.Tasks.Task.CompletedTask;
		}
	}
}
