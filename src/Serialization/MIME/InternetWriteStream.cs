/*
 * Specialises InternetStream into a write-only, non-seekable stream. Write and Flush each queue an
 * event on the state machine and block in WaitAndValidate until it is handled, so a subclass must
 * override ProcessWrite, which the base rejects, to accept data. WriteOutput and WriteObject are
 * left for subclasses. The tracing flags add writer-specific switches on top of the base ones.
 */
using Common;

using System;
using System.IO;

namespace Serialization.MIME
{
    public abstract class InternetWriteStream : InternetStream
    {
        public abstract void WriteObject(object argument);

        protected abstract void WriteOutput(byte[] buffer, int offset, int count);

        #region Infrastructure

        protected InternetWriteStream()
        {
        }

        #endregion

        #region Tracing

        /// <summary>
        /// IO tracing is on if either the general or the writer-specific flag is enabled;
        /// ShowEvents and ShowStack below follow the same rule.
        /// </summary>
        public override bool ShowIO
        {
            get
            {
                return base.ShowIO || ClassTrace.IsTraceEnabled(typeof(InternetWriteStreamIOTraceFlag));
            }
        }

        public override bool ShowEvents
        {
            get
            {
                return base.ShowEvents || ClassTrace.IsTraceEnabled(typeof(InternetWriteStreamEventsTraceFlag));
            }
        }

        public override bool ShowStack
        {
            get
            {
                return base.ShowStack || ClassTrace.IsTraceEnabled(typeof(InternetWriteStreamStackTraceFlag));
            }
        }

        #endregion

        #region Unsupported

        public override bool CanRead
        {
            get
            {
                return false;
            }
        }

        public override bool CanSeek
        {
            get
            {
                return false;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return true;
            }
        }

        public override long Length
        {
            get
            {
                // The stream is not seekable, so it has no length or position to report.
                throw new NotSupportedException();
            }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        #endregion

        #region Public: Flush

        public override void Flush()
        {
            // Blocks until the FlushEvent has been handled.
            this.QueueEvent(new FlushEvent()).WaitAndValidate();
        }

        #endregion

        #region Public: Seek

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region Public: Writing

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Blocks until the WriteEvent has been handled.
            this.QueueEvent(new WriteEvent(buffer, offset, count)).WaitAndValidate();
        }

        #endregion
    }
}
