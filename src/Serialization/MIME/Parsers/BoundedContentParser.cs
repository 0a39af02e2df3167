/*
 * Boundary parser that asks the parsing context to accept each candidate line and counts how many
 * were accepted. Left is true, so Parse reports every byte scanned, including an accepted boundary
 * line.
 */
using System;

namespace Serialization.MIME.Parsers
{
    internal class BoundedContentParser : BoundaryParser, IMimeParser
    {
        readonly IMimeParsingContext _mpc;
        int _index;
        private bool _left = true;

        protected override bool Left => this._left;

        public int Index => this._index;

        public BoundedContentParser(IMimeParsingContext mpc)
        {
            this._mpc = mpc;
        }

        protected override bool OnBoundaryFound(string boundary)
        {
            // The second argument tells the context whether no boundary has been accepted yet.
            // Only accepted lines advance Index.
            bool online = _mpc.CheckBoundary(boundary, _index == 0);
            if (online) _index++;
            return online;
        }
    }
}
