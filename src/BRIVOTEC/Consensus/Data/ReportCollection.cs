/*
 * Collects reports per subject and merges their issuers into a set, so each issuer counts once.
 * Subjects are then classified by how many distinct issuers reported them. Failed and Suspect are
 * deferred queries over the live dictionary, so enumerating them while AddReport runs throws.
 */
using BRIVOTEC.Network;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;


namespace BRIVOTEC.Consensus.Data
{
    public class ReportCollection
	{
		private readonly Dictionary<NetworkAddress, Entry> _reports;

        public const int NumberOfReportRequiredToFail = 1;

        public IEnumerable<NetworkAddress> Failed => ValidateFailed();
		/// <summary>
		/// Each read builds fresh Report objects, one per subject seen so far.
		/// </summary>
		public Report[] Summary => ValidateSummary().ToArray();
		public IEnumerable<NetworkAddress> Suspect => ValidateSuspect();

		public ReportCollection()
		{
			_reports = new Dictionary<NetworkAddress, Entry>();
		}

		/// <summary>
		/// Returns true only if at least one issuer was new for this subject. A report with no
		/// issuers still creates the subject's entry.
		/// </summary>
		public bool AddReport(Report report)
		{
			return GetEntry(report.Subject).Add(report);
        }

		private Entry GetEntry(NetworkAddress subject)
		{
			if (!_reports.TryGetValue(subject, out Entry entry))
            {
				entry = new Entry(subject);
				_reports.Add(subject, entry);
            }
			
			return entry;

		}

		private IEnumerable<Report> ValidateSummary()
		{
			return _reports.Select(e => e.Value.Report);
		}

		private IEnumerable<NetworkAddress> ValidateFailed()
        {
			// With the threshold at 1, any subject with one distinct reporter counts as failed. An
			// entry with no reporters is neither failed nor suspect, but it still appears in
			// Summary.
			return _reports.Values.Where(e => NumberOfReportRequiredToFail <= e.Reporters.Count).Select(e => e.Subject);
		}

		private IEnumerable<NetworkAddress> ValidateSuspect()
		{
			// Suspect needs a count strictly between zero and the threshold; with the threshold at
			// 1, no count qualifies.
			return _reports.Values.Where(e => 0 < e.Reporters.Count && e.Reporters.Count < NumberOfReportRequiredToFail).Select(e => e.Subject);
		}

		class Entry
		{
			public HashSet<NetworkAddress> Reporters { get; }
			public NetworkAddress Subject { get; }

			public Report Report => ValidateReport();

			public Entry(NetworkAddress subject)
			{
				Reporters = new HashSet<NetworkAddress>();
				Subject = subject;
			}

			public bool Add(Report report)
			{
				bool added = false;
				foreach (var reporter in report.Issuers)
					added |= Reporters.Add(reporter);

				return added;
			}

			private Report ValidateReport()
			{
				return new Report(Subject, Reporters);
			}
		}
	}
}
