/*
 * Keeps a registry of publications in a PublicationDataSet with three tables: Publications keyed
 * by ID, References linking a left publication to a right one through a named relation, and
 * History rows of event kinds and times. The public Report, Search and Save calls wrap their
 * arguments in events, queue them and return the queued event's task. The constructor routes
 * ReportEvent to ProcessReport and SearchEvent to ProcessSearch. ProcessReport inserts or updates
 * the publication through RegisterPublication, adds missing reference and history rows and marks
 * the data set modified only when something changed. ProcessSearch filters Publications and
 * ConvertPublication turns each row into a record that carries its references and ordered history.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA.Exceptions;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Publications.Data;
using DORLERIA.Serialization;
using Common;
using Common.Stateful;
using static Common.Log;


namespace DORLERIA.Publications;

/// <summary>
/// Implements a publication manager.
/// </summary>
public class DORLERIAPublicationManager :
    DataSetMapper<PublicationDataSet>,
    IPublicationManager
{
    //-------------------------------------------------------------------------

    public override IFileAccessor Accessor { get; }

    //-------------------------------------------------------------------------

    public DORLERIAPublicationManager(IFileAccessor accessor)
        : base()
    {
        // A null accessor fails at construction rather than at first use.
        Accessor = accessor ?? throw new ArgumentNullException(nameof(accessor));

        // Each handler hands its event to ProcessUserRequest together with the matching processor,
        // so both requests share the same dispatch path.
        AddHandler((ReportEvent e) => ProcessUserRequest(e, ProcessReport));
        AddHandler((SearchEvent e) => ProcessUserRequest(e, ProcessSearch));
    }

    //-------------------------------------------------------------------------

    protected bool Verbose { get => false; }

    //-------------------------------------------------------------------------

    /// <inheritdoc />
    protected override PublicationDataSet CreateDataSet()
    {
        return new PublicationDataSet();
    }

    //-------------------------------------------------------------------------

    /// <inheritdoc />
    public Task Report(string pubid, PublicationEventKind kind, PublicationReportParameters? p = null)
    {
        // Checked before queuing, so an empty or whitespace id throws at the call instead of
        // producing a queued event.
        if (string.IsNullOrWhiteSpace(pubid))
            throw new ArgumentNullException(nameof(pubid));

        return QueueEvent(new ReportEvent(pubid, kind, p)).Task;
    }

    private class ReportEvent :
        StatefulObject.WaitableEventTaskBase<int>
    {
        public PublicationReportParameters? P { get; }

        public PublicationEventKind Kind { get; }

        public string PubID { get; }

        public ReportEvent(string pubid, PublicationEventKind kind, PublicationReportParameters? p)
        {
            Kind = kind;
            PubID = pubid;
            P = p;
        }
    }

    //-------------------------------------------------------------------------

    /// <inheritdoc />
    public Task<PublicationStatusResult?> Search(PublicationSearchParameters? q)
    {
        // A null query is allowed; ProcessSearch then applies no filter and returns every
        // publication.
        return QueueEvent(new SearchEvent(q)).Task;
    }

    private class SearchEvent :
    StatefulObject.WaitableEventTaskBase<PublicationSearchParameters?, PublicationStatusResult?>
    {
        public SearchEvent(PublicationSearchParameters? parameters)
            : base(parameters)
        {
        }
    }

    //-------------------------------------------------------------------------

    /// <inheritdoc />
    public Task Save()
    {
        return QueueEvent(new SaveEvent()).Task;
    }

    //-------------------------------------------------------------------------

    private bool ProcessReport(ReportEvent e)
    {
        var publicationStamp = default(DateTime);
        var updated = false;
        // Missing parameters become defaults so RegisterPublication always receives a non-null
        // object, and null References counts as an empty list.
        var args = e.P ?? new PublicationReportParameters();
        DataRow? row;

        var references = ((IEnumerable<PublicationReference>?)args.References) ?? Enumerable.Empty<PublicationReference>();

        args.ManifestKind.ToString();
        // A default timestamp means now. A report without a Timestamp therefore gets a fresh
        // UtcNow and a new history row each time, while repeating a report with the same explicit
        // Timestamp and kind adds only one row.
        publicationStamp = e.P?.Timestamp ?? default(DateTime);
        if (publicationStamp == default(DateTime))
            publicationStamp = DateTime.UtcNow;

        Trace(Verbose, "M5104-13: (" + e.PubID + ", " + e.Kind.ToString() + ", " + references.Count().ToString() + ")");

        updated = RegisterPublication(e.PubID, args, publicationStamp);
        foreach (var r in references)
        {
            // Find with three values needs References keyed on LeftID, Relation and RightID; an
            // existing link is left as is, so reporting the same references again changes nothing.
            row = DS.References.Rows.Find(new object[] { e.PubID, r.Relation, r.PublicationIdentifier });
            if (row == null)
            {
                row = DS.References.NewRow();

                row["LeftID"] = e.PubID;
                row["Relation"] = r.Relation;
                row["RightID"] = r.PublicationIdentifier;
                DS.References.Rows.Add(row);
                updated = true;

                Trace(Verbose, "M5105-08: (" + e.PubID + ", " + r.Relation + ", " + r.PublicationIdentifier + ")");
            }
        }

        // History is looked up by id, kind text and time, matching the three values written below.
        row = DS.History.Rows.Find(new object?[] { e.PubID, e.Kind.ToString(), publicationStamp });
        if (row == null)
        {
            row = DS.History.NewRow();

            row["PubID"] = e.PubID;
            row["EventKind"] = e.Kind.ToString();
            row["EventTime"] = publicationStamp;
            row["Actor"] = e.P?.Actor;
            DS.History.Rows.Add(row);
            updated = true;
        }
        // AcceptChanges commits the new rows as unchanged before the set is flagged; a report that
        // added or changed nothing leaves the modified flag alone.
        if (updated)
        {
            DS.AcceptChanges();
            SetDataSetModified();
        }
        return true;
    }

    //-------------------------------------------------------------------------

    private bool ProcessSearch(SearchEvent e)
    {
        var parameters = e.Parameters;
        var searchClauses = new List<string>();

        parameters = parameters ?? new PublicationSearchParameters();
        var result = new PublicationStatusResult();
        // The identifier is the only filter; without one searchFilter stays null and the view
        // returns all current Publications rows.
        if (parameters.PublicationIdentifier != null)
        {
            searchClauses.Add("ID = " +
                parameters.PublicationIdentifier.Quote(QuoteFormat.SingleQuoteEscapeDuplicate));
        }
        try
        {
            var searchFilter = searchClauses.Any() ?
                        searchClauses.ToSeparatorList(" AND ") : null;

            string? sortExpression = null;
            var view = new DataView(DS.Publications,
                    searchFilter,
                    sortExpression,
                    DataViewRowState.CurrentRows);

            result.Records = new List<PublicationStatusRecord>(
                view.Cast<DataRowView>().Select(r => ConvertPublication(r.Row)));
        }
        finally
        {
            // Runs even if building the view or converting rows throws, so the event still carries
            // a result, with Records unset in that case.
            e.Result = result;
        }
        return true;
    }

    //-------------------------------------------------------------------------

    private PublicationStatusRecord ConvertPublication(DataRow row)
    {
        // as string yields null for DBNull columns; the DateTime casts depend on CreationTime and
        // ModifiedTime, which RegisterPublication always fills on insert.
        var pid = row["ID"] as string;
        var record = new PublicationStatusRecord();

        record.PublicationIdentifier = pid;
        record.Author = row["Author"] as string;
        record.DisplayName = row["DisplayName"] as string;
        record.Description = row["Description"] as string;
        record.CreationTime = (DateTime)row["CreationTime"];
        record.ModifiedTime = (DateTime)row["ModifiedTime"];
        // Parsed case-insensitively; text that fails to parse leaves ManifestKind at its default
        // value.
        Enum.TryParse(row["ManifestKind"] as string, true, out record.ManifestKind);

        // References are gathered where this publication is the left side, in no set order, while
        // history is sorted by EventTime ascending.
        var view = new DataView(DS.References,
                    "LeftID = " + pid!.Quote(QuoteFormat.SingleQuoteEscapeDuplicate),
                    null,
                    DataViewRowState.CurrentRows);
        record.References = view.Cast<DataRowView>().Select(r => ConvertReference(r.Row)).ToList();

        view = new DataView(DS.History,
                    "PubID = " + pid!.Quote(QuoteFormat.SingleQuoteEscapeDuplicate),
                    "EventTime",
                    DataViewRowState.CurrentRows);
        record.History = view.Cast<DataRowView>().Select(r => ConvertHistory(r.Row)).ToList();

        return record;
    }

    //-------------------------------------------------------------------------

    private PublicationHistoryRecord ConvertHistory(DataRow row)
    {
        var record = new PublicationHistoryRecord();

        record.EventTime = (DateTime)row["EventTime"];
        // Parsed case-sensitively, which round-trips because ProcessReport stores the kind with
        // Enum.ToString.
        Enum.TryParse(row["EventKind"] as string, out record.EventKind);

        record.EventKindText = record.EventKind.ToString();
        record.Actor = row["Actor"] as string;

        return record;
    }

    //-------------------------------------------------------------------------

    private PublicationReference ConvertReference(DataRow row)
    {
        var pr = new PublicationReference();

        pr.PublicationIdentifier = row["RightID"] as string;
        pr.Relation = row["Relation"] as string;

        return pr;
    }

    //-------------------------------------------------------------------------

    private bool RegisterPublication(string pubID, PublicationReportParameters p, DateTime ts)
    {

        bool updated = false;
        p = p ?? throw new ArgumentNullException();

        // Single-value Find uses the Publications primary key on ID.
        var row = DS.Publications.Rows.Find(pubID);
        if (row == null)
        {
            row = DS.Publications.NewRow();

            row["ID"] = pubID;
            row["CreationTime"] = ts;
            row["ModifiedTime"] = ts;
            row["ManifestKind"] = p.ManifestKind.ToString();
            row["DisplayName"] = p.DisplayName;
            row["Description"] = p.Description;
            row["Author"] = p.Author;
            DS.Publications.Rows.Add(row);
            updated = true;
        }
        else
        {
            // For an existing row ModifiedTime is always written; the results are combined with
            // |=, so any one field that WriteField reports as changed sets updated.
            updated |= WriteField(row, "ModifiedTime", ts);
            // Unspecified kind and null fields leave stored values untouched; a partial report never
            // blanks out earlier details.
            if (p.ManifestKind != ManifestKind.Unspecified)
                updated |= WriteField(row, "ManifestKind", p.ManifestKind.ToString());
            if (p.DisplayName != null)
                updated |= WriteField(row, "DisplayName", p.DisplayName);
            if (p.Description != null)
                updated |= WriteField(row, "Description", p.Description);
            if (p.Author != null)
                updated |= WriteField(row, "Author", p.Author);
        }
        return updated;
    }
}
