using System;
using System.Linq;

namespace Serialization.MIME.Parsers
{
    internal class ContentReaderWithBoundary : ContentReader, IMimeReader
    {
        readonly IMimeParsingContext _mpc;
        bool _probe;
        public ContentReaderWithBoundary(IMimeParsingContext mpc, IMimeTransferEncodingTransform transform) : base(transform)
        {
            this._mpc = mpc;
        }

        public bool Read(byte[] ibuffer, int ioffset, ref int icount, byte[] obuffer, int ooffset, ref int ocount, bool final)
        {
            // A found boundary ends the part at once, so when the content before the next
            // boundary-like line does not fit the output, the input is cut before that line and
            // the content is read first.
            int content = icount;
            _probe = true;
            if (this.Parse(ibuffer, ioffset, ref content) && content > ocount) icount = content;
            _probe = false;

            // Parse shortens icount to the content before a boundary, so the transform never sees
            // the boundary line.
            bool online = this.Parse(ibuffer, ioffset, ref icount);

            // The input is capped to the output size because some transforms write one byte per
            // input byte.
            icount = Math.Min(icount, ocount);

            this.Transform.Transform(ibuffer, ioffset, ref icount, obuffer, ooffset, ref ocount, final);

            return online;
        }

        protected override bool OnBoundaryFound(string boundary)
        {
            return _probe || _mpc.CheckBoundary(boundary, true);
        }
    }
}
