/*
 * Base record for a keyword: the text is lowercased on construction, and the defaults give one
 * occurrence, a score of 1 and no URI.
 */
using System;

namespace Common.Keywords
{
    public abstract class KeywordInformation
    {
        public readonly string Keyword;

        public virtual int Occurs => 1;
        public virtual string OriginalURI => null;
        public virtual long Score => 1;

        protected KeywordInformation(string keyword)
        {
            this.Keyword = keyword.ToLower();
        }
    }
}
