/*
 * Keeps the newest log messages in memory and serves them to monitoring queries. The constructor
 * registers the collector with MIManager under the key "LogCollector" and as a follower of the
 * default log context. Log output then arrives through Submit, and queries arrive as QueryEvents
 * handled by ProcessQuery. A query with no path segments returns a self record and the two
 * collection names. "AllMessages" or "Warnings" returns one page of converted messages, filtered
 * by severity. Submit and ReadMessages share the message list and lock on it.
 */
using System.Collections.Generic;
using MIF.Abstract;
using System.Linq;
using MIF.Data;
using Common;
using Common.Logging;
using System;
using MIF.Converters;
using MIF.Logging.Data;
using MIF.Data.RecordSets;

namespace MIF.Logging
{
    public class MILogCollector : MISourceBase, ILogFollower
    {
        /// <summary>
        /// Ordered newest first: Submit inserts at index 0, and trimming removes from the end. Used
        /// as the lock object for every read and write in Submit and ReadMessages.
        /// </summary>
        private readonly List<ILogMessage> _messages;
        /// <summary>
        /// Counts all submissions ever made. It is only incremented under the lock on _messages.
        /// </summary>
        private int _nextSequence;

        protected static MIManager Manager => MIManager.Instance;
        protected int MessageCountLimit => 10000;

        public MILogCollector()
        {
            this._messages = new List<ILogMessage>();
            this.AddHandler<QueryEvent>(this.ProcessQuery);
            Manager.Register(this,new MISourceParameters { Key="LogCollector" });
            LogContext.Default.AddFollower(this);
        }
        protected override void Dispose(bool disposing)
        {
            _messages.Clear();
            Manager.UnRegister(this);
            base.Dispose(disposing);
        }
        private void ProcessQuery(QueryEvent e)
        {
            MIQueryAnalyzer analyser = new MIQueryAnalyzer(e.Parameters);
            try
            {
                // A query without segments describes the collector itself and lists its
                // collections.
                if (analyser.NumberOfSegments == 0)
                    e.Result = CreateResult().WithRecordSet(this.GetSelfRS()).WithRecordSet(this.GetCollectionsRS());
                else 
                {
                    string cname = analyser.Names.First();
                    LogSeverity severity;
                    // The first path segment picks the severity floor, and ReadMessages keeps
                    // messages whose severity is not below it. Any other name throws, and the
                    // catch below turns that into an error result.
                    switch (cname)
                    {
                        case "Warnings":
                            severity = LogSeverity.warning;
                            break;
                        case "AllMessages":
                            severity = LogSeverity.none;
                            break;
                        default:
                            throw new NotSupportedException("E4125-15: MIFL query " + analyser.Path.Quote() + " not supported.");
                    }
                    e.Result = this.CreateMessagesResult(cname, analyser.Offset, analyser.Fetch, severity);
                }
            }
            catch (Exception xc)
            {
                Warning("W4125-16: MIFL error [" + xc.GetType().Name + "]:", xc.ToSummaryString());
                e.Result = CreateResult().WithErrorMessage(xc.ToSummaryString());
            }
            // Runs on both the success path and the error path, so each query event is completed
            // exactly once.
            e.Complete(null);
        }
        private LogMessageMI ConvertMessage(ILogMessage argument)
        {
            var result = new LogMessageMI();
            result.Header = argument.Header;
            result.Source = argument.Source;
            result.Severity = argument.Severity.ToString();
            result.EventTime = argument.EventTime;
            result.Sequence = argument.Sequence;
            // Body is converted only when it is non-null and has at least one part; otherwise it
            // stays unset.
            if(0 < (argument.Body?.Length ?? 0))
                result.Body = argument.Body.Select(this.ConvertMessageContent).ToList();
            return result;
        }
        private string ConvertMessageContent(ILogMessageContent content)
        {
            string msg;
            if (content.Content is string message)
                msg = message;
            else
            {
                // Non-string content is replaced by an error text, so one unsupported part does
                // not stop the rest of the message from converting.
                msg = "E4882-10: content type [" + content.Content + "] unsupported.";
                Warning(msg);
            }
            return msg;
        }
        private MIResult CreateMessagesResult(string colname,int offset,int fetch,LogSeverity level)
        {
            var info = this.ReadMessages(level,offset,fetch);

            MIRecordSet rs = MIRecordSetFactory.Create(colname,info.messages);
            // TotalCount is the number of all stored messages, not only those passing the filter.
            // For example, with 500 stored messages of which 20 are warnings, a "Warnings" query
            // with offset 0 and fetch 10 returns 10 records with TotalCount 500.
            rs.TotalCount = info.total;
            rs.Offset = offset;
            return CreateResult().WithRecordSet(rs);
        }
        private (IEnumerable<LogMessageMI> messages,int total) ReadMessages(LogSeverity level,int offset, int fetch)
        {
            IEnumerable<LogMessageMI> selection;
            int count;
            lock (_messages)
            {
                // ToList forces the filter, paging and conversion to run while the lock is held. A
                // deferred query would otherwise enumerate the list after the lock is released,
                // while Submit may be changing it.
                selection = _messages.Where(e => level <= e.Severity).Skip(offset).Take(fetch).Select(ConvertMessage).ToList();
                count = _messages.Count;
            }
            return (selection, count);
        }
        private MIRecordSet GetCollectionsRS() => MIRecordSetFactory.CreateCollection(new MICollection("AllMessages"),new MICollection("Warnings"));
        private MIRecordSet GetSelfRS() => MIRecordSetFactory.CreateSelf(new LogCollectorMI {
            Implementation = GetType().AssemblyQualifiedName,
            NumberOfMessages = this._messages.Count
        });

        void ILogFollower.Submit(ILogMessage message, LogMessageSubmitOptions options)
        {
            lock (this._messages)
            {
                // Sequence is the number of messages submitted before, for example 3 for the fourth message;
                // it keeps increasing after the limit is reached.
                message.Sequence = _nextSequence++;
                // The new message goes in front, and the loop drops the oldest entries from the
                // end. For example, at 10000 stored messages one more submission gives 10001, and
                // one entry is removed to get back to 10000.
                this._messages.Insert(0,message);
                while (MessageCountLimit < this._messages.Count)
                    this._messages.RemoveAt(_messages.Count - 1);
            }
        }
    }
}
