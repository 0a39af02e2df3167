/*
 * Keeps notifications in a DataSet-backed file store and runs every read and write through the
 * stateful object's event queue. Each public method queues an event and returns its task; the
 * constructor registers a handler for each event type, and that handler calls the matching Process
 * method, which fills the event's Result. Rows are looked up by the pair (EventKind, Instance).
 * After a change, a handler accepts the changes and marks the data set modified. Results are
 * NotificationInfo snapshots copied from the rows, not live views of them.
 */
using DORLERIA.Interfaces;
using DORLERIA.Notifications.Abstract;
using DORLERIA.Serialization;
using Common;
using Common.Stateful;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace DORLERIA.Notifications
{
    public class DORLERIANotificationStore : DataSetMapper<NotificationsDataSet>, INotificationStore
    {
        public override IFileAccessor Accessor { get; }



        public DORLERIANotificationStore(IFileAccessor accessor)
        {
            Accessor = accessor ?? throw new ArgumentNullException(nameof(accessor));

            // Each handler routes its event through ProcessUserRequest with the matching Process
            // method; every Process method here returns true after setting e.Result.
            this.AddHandler<ReadEvent>(e => this.ProcessUserRequest<ReadEvent>(e, ProcessRead));
            this.AddHandler<UpdateEvent>(e => this.ProcessUserRequest<UpdateEvent>(e, ProcessUpdate));
            this.AddHandler<SetReceiptStatusEvent>(e => this.ProcessUserRequest<SetReceiptStatusEvent>(e, ProcessSetReceiptStatus));
        }

        /// <summary>
        /// Evaluated on every access, so verbose tracing follows the current trace settings without
        /// a restart.
        /// </summary>
        protected bool ShowVerbose => ClassTrace.IsTraceEnabled(typeof(DORLERIANotificationStore));

        protected override NotificationsDataSet CreateDataSet() => new NotificationsDataSet();

        protected override void OnDataSetLoaded()
        {
            base.OnDataSetLoaded();

            Trace(ShowVerbose, "M5095-09: notification loaded " + DS.Notifications.Rows.Count + " record(s) from file.");
        }

        /// <summary>
        /// With null filters ConvertFilters returns null, and a null RowFilter leaves the view
        /// unfiltered, so every notification is returned.
        /// </summary>
        public Task<INotificationInfo[]> ReadNotifications(IReadOnlyDictionary<string, string> filters=null) => QueueEvent(new ReadEvent(filters)).Task;

        /// <summary>
        /// Only inserts: a notification whose (Kind, Instance) already exists is left as stored,
        /// and the stored version is returned.
        /// </summary>
        public Task<INotificationInfo> Update(INotificationInfo info) => QueueEvent(new UpdateEvent(info)).Task;

        /// <summary>
        /// The task yields true only when a matching row existed and its status actually changed.
        /// </summary>
        public Task<bool> SetReceiptStatus(string kind, string instance, NotificationReceiptStatus status) => QueueEvent(new SetReceiptStatusEvent(kind, instance, status)).Task;


        private bool ProcessUpdate(UpdateEvent e)
        {
            bool                            modified = false;
            INotificationInfo                     info = e.Parameters;
            System.Data.DataRow                    row;

            // Find with two values relies on the table's primary key being the (EventKind,
            // Instance) pair.
            row = DS.Notifications.Rows.Find(new object[] {info.Kind, info.Instance });

            if (row == null)
            {
                //  The notification is not already in our database.

                row = DS.Notifications.NewRow();

                row["EventKind"] = info.Kind;
                row["Instance"] = info.Instance;
                row["Content"] = info.Content;
                row["EventTime"] = EnsureEventTime(info.EventTime);
                // New rows always start Unseen; the incoming info's Status is not copied.
                row["ReceiptStatus"] = NotificationReceiptStatus.Unseen;
                row["Actions"] = info.Actions;
                row["Header"] = info.Header;
                row["Body"] = info.Body;

                DS.Notifications.Rows.Add(row);

                Trace(ShowVerbose, "M5092-08: notification record (" + info.Kind + ", " + info.Instance + ") inserted.");

                modified = true;
            }

            if (modified)
            {
                // AcceptChanges commits the new row's state before SetDataSetModified flags the
                // mapper to save the data set.
                DS.AcceptChanges();

                SetDataSetModified();
            }

            // Builds a view over the whole table and picks the entry whose Row is the found or
            // inserted row, so the result reflects what is stored even when nothing was inserted.
            e.Result = ConvertResult(new DataView(DS.Notifications).Cast<DataRowView>().First(v => v.Row == row));

            return true;
        }

        /// <summary>
        /// Replaces an unset (default) time with the current UTC time; any other value, whatever
        /// its DateTimeKind, passes through unchanged.
        /// </summary>
        private DateTime EnsureEventTime(DateTime argument)
        {
            if (default(DateTime) != argument)
            {
                return argument;
            }

            return DateTime.UtcNow;
        }

        private bool ProcessRead(ReadEvent e)
        {
            DataView        view = new DataView(DS.Notifications);

            // An unknown key, a non-numeric id, a null EventKind or Instance, or an unparsable
            // status makes ConvertFilter throw while the filter is being built, before any rows
            // are read.
            view.RowFilter = ConvertFilters(e.Parameters);

            e.Result = ConvertResults(view);

            return true;
        }

        private bool ProcessSetReceiptStatus(SetReceiptStatusEvent e)
        {
            DataRow         row;
            bool            modified = false;

            // A missing row leaves modified false, so the result is false and nothing is saved.
            row = DS.Notifications.Rows.Find(new object[] {e.Kind, e.Instance });

            if (row != null)
            {
                // A null status reads as Unseen, so setting Unseen on such a row is no
                // change.
                NotificationReceiptStatus stat = row.IsNull("ReceiptStatus") ? NotificationReceiptStatus.Unseen : (NotificationReceiptStatus)row["ReceiptStatus"];

                if (stat != e.Status)
                {
                    // Traced at highlight severity regardless of ShowVerbose.
                    Trace(true, LogSeverity.highlight, "M5096-11: @ProcessSetReceiptStatus: set " + e.Status.ToString());
                    
                    row["ReceiptStatus"] = e.Status;
                    
                    // ReceiptTime is stamped only when the status really changes; repeating the
                    // same status keeps the earlier time.
                    row["ReceiptTime"] = DateTime.UtcNow;

                    modified = true;
                }
            }

            if (modified)
            {
                DS.AcceptChanges();

                SetDataSetModified();
            }

            e.Result = modified;

            return true;
        }

        private INotificationInfo[] ConvertResults(DataView view) => view.Cast<DataRowView>().Select(ConvertResult).ToArray();

        private INotificationInfo ConvertResult(DataRowView row) => new NotificationInfo(row);


        /// <summary>
        /// Each pair becomes one comparison and the comparisons are joined with " AND ". For
        /// example, {"id": "42", "Status": "unseen"} gives "ID = 42 AND ReceiptStatus = " followed
        /// by Unseen's integer value.
        /// </summary>
        private string              ConvertFilters(IReadOnlyDictionary<string, string> dict)
        {
            string          rval = null;

            if (dict != null)
            {
                rval = dict.Select(ConvertFilter).ToSeparatorList(" AND ");
            }

            return rval;
        }

        private string              ConvertFilter(KeyValuePair<string, string> pair)
        {
            string          rval;

            // Keys are matched case-sensitively against the exact column-style names; "id" maps to
            // the ID column.
            switch (pair.Key)
            {
                case "id":
                    if (int.TryParse(pair.Value, out int num))
                    {
                        rval = "ID = " + num;
                    }
                    else
                    {
                        throw new ArgumentException("E5092-07: numeric value expected.");
                    }

                    break;

                case "EventKind":
                    // The value is quoted with the SingleQuoteEscapeDuplicate format before it
                    // goes into the row filter; a null value throws.
                    rval = "EventKind = " + (pair.Value?.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) ?? throw new ArgumentException("E5092-09: argument required."));
                    break;

                case "Instance":
                    rval = "Instance = " + (pair.Value?.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) ?? throw new ArgumentException("E5092-10: argument required."));
                    break;

                case "Status":
                    // Parsing ignores case, and Enum.TryParse also accepts numeric strings, so a
                    // number is used as the status directly.
                    if (Enum.TryParse(pair.Value, true, out NotificationReceiptStatus status))
                    {
                        // The status is compared through its integer value.
                        rval = "ReceiptStatus = " + (int)status;
                    }
                    else
                    {
                        throw new ArgumentException("E5095-20: status filter invalid.");
                    }
                    break;

                default:
                    throw new NotSupportedException("E5092-06: notification filter " + pair.Key.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported.");
            }

            return rval;
        }

        //  A class that represents and event the
        //  stateful-object/event-loop can respond to.
        class ReadEvent : StatefulObject.WaitableEventTaskBase<IReadOnlyDictionary<string, string>, INotificationInfo[]>
        {
            public ReadEvent(IReadOnlyDictionary<string, string> parameters) : base(parameters)
            {
            }
        }

        class UpdateEvent : StatefulObject.WaitableEventTaskBase<INotificationInfo, INotificationInfo>
        {
            public UpdateEvent(INotificationInfo parameters) : base(parameters)
            {
            }
        }

        /// <summary>
        /// Carries its three inputs as properties instead of a single parameters object; the
        /// event's result is a bool.
        /// </summary>
        class SetReceiptStatusEvent : StatefulObject.WaitableEventTaskBase<bool>
        {
            public string                       Kind { get; }

            public string                       Instance { get; }

            public NotificationReceiptStatus    Status { get; }

            public SetReceiptStatusEvent(string kind, string instance, NotificationReceiptStatus status)
            {
                Kind = kind;

                Instance = instance;

                Status = status;
            }
        }

        /// <summary>
        /// A read-only copy taken when a row is converted; later changes to that row do not show up
        /// in instances already returned.
        /// </summary>
        class NotificationInfo : INotificationInfo
        {
            public string                       Kind { get; }

            public string                       Instance { get; }
            
            public string                       Content { get; }
            
            public DateTime                     EventTime { get; }
            
            public string                       Header { get; }
            
            public string                       Body { get; }
            
            public string                       Actions { get; }
            
            public NotificationReceiptStatus    Status { get; }
            
            /// <summary>
            /// Notifications read from the store always report false here.
            /// </summary>
            public bool                         ShouldCapture => false;

            /// <summary>
            /// Never assigned, so it stays null.
            /// </summary>
            public object                       Parameters { get; }

            public NotificationInfo(DataRowView row)
            {
                Kind = row["EventKind"] as string;

                Instance = row["Instance"] as string;

                Content = row["Content"] as string;

                // A database null time becomes default(DateTime) rather than throwing on the cast.
                EventTime = row["EventTime"] == DBNull.Value ? default(DateTime) : (DateTime)row["EventTime"];

                Header = row["Header"] as string;

                Body = row["Body"] as string;

                Actions = row["Actions"] as string;

                // Treats a null status as Unseen, the same rule ProcessSetReceiptStatus applies.
                Status = row.Row.IsNull("ReceiptStatus") ? NotificationReceiptStatus.Unseen : (NotificationReceiptStatus)row["ReceiptStatus"];
            }
        }
    }
}
