/*
 * Holds the parsed headers of the item a derived reader is currently on. The reader calls
 * StartHeaders, then AddHeader for each name and value. OnGetHeaders hands out that same list,
 * which InternetReadStream copies with ToList before returning it.
 */
using Common;
using System.Collections.Generic;

namespace Serialization.MIME
{
    public abstract class HeaderedInternetReadStream : InternetReadStream
    {
        protected readonly List<IMimeHeader> _headers;

        protected HeaderedInternetReadStream()
        {
            _headers = new List<IMimeHeader>();
        }

        /// <summary>
        /// Clears current headers
        /// </summary>
        protected void StartHeaders()
        {
            _headers.Clear();
        }

        /// <summary>
        /// Adds a header to the collection 
        /// </summary>
        protected void AddHeader(string name, string value)
        {
            _headers.Add(InternetStream.ParseHeader(name, value));
        }

        /// <inheritdoc/>
        protected override IEnumerable<IMimeHeader> OnGetHeaders()
        {
            return _headers;
        }

        protected override void OnStateChanged(InternetStream.StateBase sold, InternetStream.StateBase snew)
        {
            base.OnStateChanged(sold, snew);

            // Entering any state marked IHeadersReset drops the previous item's headers.
            if (snew is InternetStream.IHeadersReset _)
                _headers.Clear();
        }
    }
}
