/*
 * Tracks one configured DNS server endpoint: its priority, the set of sources that registered it,
 * and its health as measured by a ServiceQualityMonitor. Errors come in through Report. When the
 * monitor signals a change, Report tells the owning DnsServerSelector to reconsider its active
 * entry.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Communication.Client.DNS
{
    internal class DnsServerEntry : IDnsServerEntry
    {
        private readonly HashSet<Object> _origins = new HashSet<Object>();

        public Double Availability
        {
            get
            {
                return QualityMonitor.Availability;
            }
        }

        public IPEndPoint EndPoint
        {
            get;
        }

        public IEnumerable<Exception> Errors
        {
            get
            {
                return QualityMonitor.Errors;
            }
        }

        public Boolean IsAvailable
        {
            get
            {
                return QualityMonitor.IsAvailable;
            }
        }

        public IEnumerable<Object> Origins
        {
            get
            {
                return _origins.ToList();
            }
        }

        protected DnsServerSelector Parent
        {
            get;
        }

        public Int32 Priority
        {
            get;
            // Lower numbers mean higher preference; DnsServerSelector.AddEntry only ever lowers
            // this value.
            internal set;
        }

        protected ServiceQualityMonitor QualityMonitor
        {
            get;
        }

        public DnsServerEntry(DnsServerSelector parent, IPEndPoint ip, Int32 priority)
        {
            this.EndPoint = ip;
            this.Priority = priority;
            this.QualityMonitor = new ServiceQualityMonitor();
            this.Parent = parent;
        }

        public Boolean AddOrigin(Object argument)
        {
            // A null origin is ignored and a repeated origin is not added again. Both cases return
            // false, which AddEntry uses to decide whether anything changed.
            return argument != null && _origins.Add(argument);
        }

        /// <summary>
        /// Always returns true; the monitor's result only decides whether the parent selector is
        /// notified.
        /// </summary>
        public Boolean Report(Exception error)
        {
            if( QualityMonitor.Report(error))
            {
                Parent.InvalidateEntry(this);
            }
            return true;
        }
    }
}
