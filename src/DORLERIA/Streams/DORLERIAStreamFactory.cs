/*
 * Extension helpers that turn change content into readable streams or byte arrays. Directed
 * content is first resolved to its current target, and dynamic content supplies its own stream.
 * Any other stream content has its Source string parsed into a locator and opened as a read-only
 * DORLERIAStream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA.Changes;
using DORLERIA.Repositories;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Segments;

namespace DORLERIA.Streams
{
    public static class DORLERIAStreamFactory
    {
        /// <summary>
        /// Only a change whose Content is IStreamContent can be opened; any other change throws
        /// ArgumentException.
        /// </summary>
        public static Stream OpenFile(this Change element, IRepositoryBindingSource bs = null)
        {
            Stream result;

            if (element.Content is IStreamContent streamcontent)
            {
                result = streamcontent.OpenFile(bs);
            }
            else
            {
                throw new ArgumentException(@"E4395-06: stream content required.");
            }
            return result;
        }
        /// <summary>
        /// The redirection is followed one step only. If the Source string yields no locator,
        /// NotSupportedException is thrown.
        /// </summary>
        public static Stream OpenFile(this IStreamContent content, IRepositoryBindingSource bs = null)
        {
            Stream result;
            if (content is IDirectedStreamContent redirection)
            {
                content = redirection.Current;
            }

            if (content is IDynamicStreamContent dynamic)
            {
                result = dynamic.GetContent();
            }
            else if (content is IStreamContent source
                && DORLERIA.Streams.LocatorFormatter.FromSourceString(source: source.Source) is IStreamLocator locator)
            {
                result = new DORLERIAStream(locator: locator, forreadonly: true, bindingsource: bs);
            }
            else
            {
                throw new NotSupportedException(@$"E4384-10: stream content [{content}] not supported.");
            }
            return result;
        }

        /// <summary>
        /// Copies the whole stream into memory synchronously, opening it with no binding source. A
        /// null item throws InvalidOperationException.
        /// </summary>
        public static byte[] ReadFileContent(this DORLERIA.Changes.Change item)
        {
            item = item ?? throw new InvalidOperationException(@"E4957-13: missing argument.");
            byte[] result;

            using (Stream s = item.OpenFile())
            {
                using MemoryStream sbuffer = new();
                s.CopyTo(sbuffer);

                result = sbuffer.ToArray();
            }
            return result;
        }

        /// <summary>
        /// The asynchronous counterpart, which also accepts bindings. The entire content is still
        /// held in memory before the array is returned.
        /// </summary>
        public static async Task<byte[]> ReadFileBytesAsync(this DORLERIA.Changes.Change item, IRepositoryBindingSource bs = null)
        {
            using Stream s = item.OpenFile(bs);
            using MemoryStream sbuffer = new();
            await s.CopyToAsync(destination: sbuffer);
            return sbuffer.ToArray();
        }
    }
}
