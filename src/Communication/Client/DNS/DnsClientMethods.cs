/*
 * Builds DNS queries for A, MX and SRV lookups, passes each one to the transport delegate given at
 * construction, and filters the answers by record type. Every query takes its transaction ID from
 * one static counter shared by all instances, so IDs differ across instances until the 16-bit
 * value wraps. Verbose only decides whether an MX lookup that finds nothing logs a warning.
 */
using Common;
using Communication.Interfaces.DNS;
using Communication.Interfaces.DNS.Abstract;
using Communication.Interfaces.DNS.Query;
using Communication.Interfaces.DNS.Records;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Communication.Client.DNS
{
    internal class DnsClientMethods
    {
        public delegate DnsResponse TransactMethod(DnsRequest request);

        /// <summary>
        /// Incremented with Interlocked and then truncated to 16 bits: a counter value of 65537
        /// gives ID 1.
        /// </summary>
        private static int _requestsequence;
        private Boolean _verbose;

        public TransactMethod Transact
        {
            get;
        }

        public DnsClientMethods(TransactMethod transact)
        {
            if(transact == null)
            {
                throw new ArgumentNullException();
            }
            this.Transact = transact;
        }

        public Boolean Verbose
        {
            get
            {
                // Enabling trace on the class turns verbose output on even when the setter has
                // stored false.
                return _verbose || ClassTrace.IsTraceEnabled(this.GetType());
            }
            set
            {
                _verbose = value;
            }
        }

        /// <summary>
        /// An iterator: nothing is sent until the result is enumerated, and each new enumeration
        /// sends a fresh query with a new ID. Only address records whose address is not null are
        /// yielded.
        /// </summary>
        public IEnumerable<Object> GetHostAddresses(String hostname)
        {
            DnsRequest request;

            request = CreateRequest();
            request.Questions = new[] { new Question(hostname, DnsType.A, DnsClass.INET) };
            // 0x0100 sets the recursion-desired bit of the DNS header flags.
            request.Flags = 0x0100; // standard query
            request.TransactionID = unchecked((UInt16)Interlocked.Increment(ref _requestsequence));

            DnsResponse response = Transact(request); // HACK we return to upper layer possibly a blocking wait
            foreach(DnsRecord answer in response.Answers)
            {
                DnsAddressRecord record;

                record = answer as DnsAddressRecord;
                if(record != null)
                {
                    if(record.Address != null)
                    {
                        yield return record.Address;
                    }
                }
            }
        }

        public IEnumerable<String> GetMailExchangerNames(String dnsdomain)
        {
            DnsRequest request;
            String[] result;

            request = CreateRequest();
            request.Questions = new[] { new Question(dnsdomain, DnsType.MX, DnsClass.INET) };
            request.Flags = 0x0100; // standard query
            request.TransactionID = unchecked((UInt16)Interlocked.Increment(ref _requestsequence));

            // Lower MX preference values come first, so a domain with priorities 20 and 10 yields
            // the priority-10 server first. Only server names are returned, not their addresses.
            result = Transact(request).Answers.OfType<MX>().OrderBy(mx => mx.Priority).Select(mx => mx.ServerName).ToArray();
            if(!result.Any() && this.Verbose)
            {
                Log.CreateWarning().
                    WithHeader("W2648-09: DNS resolver did not find any MX records for domain " + dnsdomain.Quote() + ".").
                    Submit();
            }
            return result;
        }

        /// <summary>
        /// Sends one question per protocol in a single request. It copies every SRV answer into a
        /// DnsServiceRecord in the order received and ignores all other answer types.
        /// </summary>
        public IEnumerable<DnsServiceRecord> GetServiceRecords(String dnsdomain, String srvname, params String[] protocols)
        {
            DnsRequest request;
            List<DnsServiceRecord> result; // only SRV records are returned

            result = new List<DnsServiceRecord>();
            // Checked before any request is built, so an empty protocol list never reaches the
            // transport.
            if(!protocols.Any())
            {
                throw new ArgumentException("E5164-04: DNS client missing protocols parameter.");
            }
            request = CreateRequest();
            request.Questions = protocols.Select(p => new Question(BuildServiceLookupName(srvname, p, dnsdomain), DnsType.SRV, DnsClass.INET));
            request.Flags = 0x0100; // standard query
            request.TransactionID = unchecked((UInt16)Interlocked.Increment(ref _requestsequence));

            foreach(DnsRecord answer in Transact(request).Answers)
            {
                SRV service; // a SRV record that resolves into A/AAAA entries

                // extract SRV records
                if((service = answer as SRV) != null)
                {
                    DnsServiceRecord record;

                    record = new DnsServiceRecord();
                    record.Priority = service.Priority;
                    record.Weight = service.Weight;
                    record.Target = service.Target;
                    record.Port = service.Port;
                    result.Add(record);
                }
            }
            return result;
        }

        private String BuildServiceLookupName(String srvname, String p, String dnsdomain)
        {
            // For srvname "ldap", protocol "tcp" and domain "example.com", this gives
            // "_ldap._tcp.example.com".
            return "_" + srvname + "._" + p + "." + dnsdomain;
        }

        /// <summary>
        /// Each caller replaces the time-based ID set here with the counter value before the
        /// request is sent.
        /// </summary>
        private DnsRequest CreateRequest()
        {
            // fill with defaults and a time based identifier
            return new DnsRequest()
            {
                TransactionID = unchecked((UInt16)UniqueTimeSource.GetUniqueTime().Ticks),
            };
        }
    }
}
