/*
 * A list of buckets that can print itself, rewrite itself as reparseable SQL text and validate its
 * elements in place. The non-generic ValueList fixes the element type to Bucket.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SQL2DB.Language.Abstract;
using SQL2DB.Parser;

namespace SQL2DB.Language
{
    class ValueList<T> : List<T>, ISQLResolutionElement
        where T: Bucket
    {
        #region Public Constructors

        public ValueList()
        {
        }

        public ValueList(IEnumerable<T> larg) : base(larg)
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Items are joined with ", " and wrapped in parentheses. For example, a and b give "(a,
        /// b)", and an empty list gives "()".
        /// </summary>
        public override string ToString()
        {
            var s = new StringBuilder();
            foreach (var i in this)
            {
                if (s.Length > 0)
                {
                    s.Append(", ");
                }
                s.Append(i.ToString());
            }
            return "(" + s.ToString() + ")";
        }

        public string GetReparseableString()
        {
            var sb = new RewriteContext();
            this.GetReparseableString(sb);
            return sb.ToString();
        }

        /// <summary>
        /// Unlike ToString, this adds no parentheses. The separator is written before every item
        /// except the first.
        /// </summary>
        public void GetReparseableString(IRewriteContext sb)
        {
            string comma  = string.Empty;
            foreach (T item in this)
            {
                sb.Append(comma);
                item.GetReparseableString(sb);
                comma = ", ";
            }
        }

        /// <summary>
        /// Each element is replaced by its validated result in place. The cast throws if the
        /// validator returns a bucket that is not a T.
        /// </summary>
        public void Validate(ISQLResolutionContext nc)
        {
            for (int i = 0; i < this.Count; i++)
            {
                this[i] = (T)nc.ValidateBucket(this[i]);
            }
        }

        #endregion

    }

    class ValueList : ValueList<Bucket>
    {
        #region Public Constructors

        public ValueList()
        {
        }

        public ValueList(IEnumerable<Bucket> buckets) : base(buckets)
        {
        }

        #endregion
       
    }
}
