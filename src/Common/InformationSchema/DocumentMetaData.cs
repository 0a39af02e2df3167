/*
 * Models document metadata as single entries and flattened collections. Combine returns null for
 * null or empty input, the sole item for one input, and otherwise a collection. A collection
 * flattens its inputs at construction, so nested collections are inlined and EmptyDocumentMetaData
 * entries vanish. Its GetItems then yields elementary entries directly and lets the expander
 * decide whether any other entry is expanded or returned as is.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace Common.InformationSchema
{
    public abstract class DocumentMetaData
    {
        /// <summary>
        /// The default null expander applies when this is called through a DocumentMetaData
        /// reference, and a null expander lets a collection expand every non-elementary entry.
        /// </summary>
        public abstract IEnumerable<DocumentMetaData> GetItems(Func<DocumentMetaData, bool> expander = null);

        public static DocumentMetaData Combine(IEnumerable<DocumentMetaData> items)
        {
            if (items == null || !items.Any()) return null;
            // With a single item no wrapper is made, so Combine of one title returns that same
            // title object.
            if (1 == items.Count()) return items.First();

            return new DocumentMetaDataCollection(items);
        }

        public override string ToString() => this.GetType().Name;
    }

    public abstract class ElementaryDocumentMetaData : DocumentMetaData
    {
        public override IEnumerable<DocumentMetaData> GetItems(Func<DocumentMetaData, bool> expander)
        {
            yield return this;
        }
    }

    public abstract class DocumentTimeMetaData : ElementaryDocumentMetaData
    {
        public readonly DateTime Time;

        public DocumentTimeMetaData(DateTime time)
        {
            this.Time = time;
        }

        /// <summary>
        /// Without an explicit time, the value is taken from UniqueTimeSource at construction, as
        /// DocumentLastModifiedTime() and DocumentProcessingTime do.
        /// </summary>
        public DocumentTimeMetaData()
            : this(UniqueTimeSource.GetUniqueTime())
        {
        }
    }

    public class EmptyDocumentMetaData : DocumentMetaData
    {
        public override IEnumerable<DocumentMetaData> GetItems(Func<DocumentMetaData, bool> expander)
        {
            yield break;
        }
    }

    public sealed class DocumentMetaDataCollection : DocumentMetaData
    {
        private readonly DocumentMetaData[] _items;

        internal DocumentMetaDataCollection(IEnumerable<DocumentMetaData> items) => 
            _items = items.SelectMany(e => e.GetItems(u => false)).ToArray();

        public override IEnumerable<DocumentMetaData> GetItems(Func<DocumentMetaData, bool> expander)
        {
            foreach (var item in _items)
            {
                if (item is ElementaryDocumentMetaData)
                {
                    yield return item;
                }
                else if (null == expander || expander(item))
                {
                    foreach (var element in item.GetItems(expander).Skip(1))
                    {
                        yield return element;
                    }
                }
                else
                {
                    yield return item;
                }
            }
        }
    }

    public class DocumentTitle : ElementaryDocumentMetaData
    {
        public string Text { get; }

        public DocumentTitle(string text) => this.Text = text;
    }

    public class DocumentLastModifiedTime : DocumentTimeMetaData
    {
        public DocumentLastModifiedTime(DateTime time)
            : base(time)
        {
        }

        public DocumentLastModifiedTime()
        {
        }
    }

    public class DocumentProcessingTime : DocumentTimeMetaData
    {
    }


    public class TableOfContentsIndicator : ElementaryDocumentMetaData
    {
    }
    
    public class KeywordIndexIndicator : ElementaryDocumentMetaData
    {

    }

    public class DocumentOriginalLocation : ElementaryDocumentMetaData
    {
        public readonly object Source;
        public readonly string URI;

        public DocumentOriginalLocation(string uri, object source)
        {
            this.URI = uri;
            this.Source = source;
        }
    }

    public class KeywordMetaData : ElementaryDocumentMetaData
    {
        public readonly string Keyword;

        public KeywordMetaData(string keyword)
        {
            this.Keyword = keyword;
        }
    }

    /// <summary>
    /// Combining two values wraps them as a collection; a null operand is left out before Combine
    /// is called.
    /// </summary>
    public static class DocumentMetaDataExtensions
    {
        public static DocumentMetaData CombineWith(this DocumentMetaData left, DocumentMetaData right)
        {
            // For example, a.CombineWith(null) returns a itself, and null.CombineWith(null)
            // returns null, since the extension call is valid on a null receiver.
            return DocumentMetaData.Combine(new[] { left, right }.Where(e => e != null));
        }
    }

}
