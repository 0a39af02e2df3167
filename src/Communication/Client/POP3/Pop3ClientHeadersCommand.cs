/*
 * Collects the mailbox listing for a GetHeadersEvent in two rounds. It sends STAT and records the
 * message count and total size from the reply, then sends UIDL and turns each data line into a
 * Pop3MessageHeader. The private HeaderState classes track which round is active. The list is
 * handed to the event once the base command reports the data has ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Communication.Client.POP3.Implementation;

namespace Communication.Client.POP3
{
    public partial class Pop3Client
    {
        private class HeadersCommand : Command
        {
            /// <summary>
            /// Moves only forward: from InitialStatus to UniqueIdentifiers in OnSuccess, then to
            /// Completed in OnData.
            /// </summary>
            HeaderState _s = new InitialStatus();
            private readonly GetHeadersEvent _e;
            private readonly List<Pop3MessageHeader> _headers;

            public override bool ExpectingData => true;

            private abstract class HeaderState { }
            private class InitialStatus : HeaderState { }
            private class UniqueIdentifiers : HeaderState { }
            private class Completed : HeaderState { }

            public HeadersCommand(GetHeadersEvent e) : base(e)
            {
                _e = e;
                _headers = new List<Pop3MessageHeader>();
            }

            public override string GetInitialCommand()
            {
                return "STAT";
            }

            public override bool OnData(string line)
            {
                // The header list becomes the event result only when the base reports the end
                // while in the UIDL round.
                if (base.OnData(line))
                {
                    if (_s is UniqueIdentifiers)
                    {
                        _e.Result = _headers;
                        _s = new Completed();
                    }
                    return true;
                }

                if (_s is UniqueIdentifiers)
                {
                    // Expecting line to be in "{0} {1}" format:
                    string[] pair = line.Split(new char[] { ' ' }, 2);
                    var header = new Pop3MessageHeader();
                    // Splitting into at most two parts turns "3 abc def" into Index 3 and
                    // MessageKey "abc def". A line with no space makes pair[1] throw.
                    header.Index = int.Parse(pair[0]);
                    header.MessageKey = pair[1];
                    _headers.Add(header);
                }
                return false;
            }

            public override bool OnSuccess(Pop3Client client, string line)
            {
                if (_s is InitialStatus)
                {
                    // Expecting: "{0} {1}" format
                    long[] count_size = line.Split(new char[] { ' ' }, 2).Select(long.Parse).ToArray();
                    _e.MessageCount = count_size[0];
                    _e.TotalSize = count_size[1];
                    
                    _s = new UniqueIdentifiers();
                    client.SendCommand("UIDL");
                    return false;
                }

                return false;
            }
        }
    }
}
