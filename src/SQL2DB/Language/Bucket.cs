using Common;
using SQL2DB.LogicalSchema;
using SQL2DB.Language.Abstract;
using SQL2DB.Extensions;
using SQL2DB.Exceptions;
using SQL2DB.Language.Queries;
using SQL2DB.Parser;
using SQL2DB.PhysicalSchema;
using SQL2DB.Op.Load;
using SQL2DB.Factory;
using SQL2DB.CodeGeneration;
using SQL2DB.Interfaces;
using Newtonsoft.Json.Linq;

namespace SQL2DB.Language
{
    /// <summary>
    /// container for a source code location
    /// buckets are <see cref="ISQLResolutionElement"/>
    ///  and it is also a <see cref="ISQLRewriteElement"/>
    /// </summary>
    class Bucket : ISQLRewriteElement, ISQLResolutionElement, ISQLRewriteable
    {
        protected IDataType _dt;

        /// <summary>
        /// return <see cref="GetIsConstant"/>
        /// </summary>
        public bool IsConstant => GetIsConstant();

        /// <summary>
        /// Gets a value indicating if this instance is aggregate result.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is aggregate result; otherwise, <c>false</c>.
        /// </value>
        public virtual bool IsAggregateResult => false;


        /// <summary>
        /// Resolves the type once and caches it; GetDataType throws when no type is set, so this
        /// property throws too.
        /// </summary>
        public virtual IDataType BucketDataType
        {
            get
            {
                if (this._dt == null)
                {
                    this._dt = GetDataType();
                }
                return this._dt;
            }
        }

        public SourceLocation StartPosition { get; set; }
        public SourceLocation EndPosition { get; set; }

        public Bucket() : base()
        {
        }

        /// <summary>
        /// A type passed here is used directly, and the lazy lookup is skipped.
        /// </summary>
        public Bucket(IDataType datatype) : this()
        {
            this._dt = datatype;
        }

        /// <summary>
        /// tracing can be turned on by overriding this property
        /// </summary>
        /// <see cref="Trace(bool, string, object[])"/>
        protected virtual bool Verbose { get => false; }

        /// <summary>
        /// Trace.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="data">The data.</param>
        protected void Trace(string message, params object[] data)
        {
        }

        /// <summary>
        /// Trace.
        /// </summary>
        /// <param name="condition">if set to <c>true</c> [condition].</param>
        /// <param name="message">The message.</param>
        /// <param name="data">The data.</param>
        [System.Diagnostics.Conditional("DEBUG")]
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Common.Log.CreateDebug()
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                        .Submit();
            }
        }

        //-------------------------------------------------

        public virtual void Validate(Abstract.ISQLResolutionContext nc)
        {
        }

        /// <summary>
        /// Gets the reparseable string.
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// methos overriden by classes with children have to ensure
        /// that they qualify 
        /// the string value by adding braces if necessary.
        /// <code>
        /// ( child-value )
        /// </code>
        /// </remarks>
        public virtual void GetReparseableString(IRewriteContext sb)
        {
            // Default output for node types without their own rewrite; it yields a marked error
            // text rather than throwing.
            sb.Append("(E4196-02: [GetReparseableString] not implemented for [" + this.GetType().Name + "].)");
        }

        public string GetReparseableString() {
            var sb = new RewriteContext();
            this.GetReparseableString(sb);
            return sb.ToString();
        }
        /// <summary>
        /// overrides datatype
        /// </summary>
        /// <param name="dt"></param>
        public void SetDataType(IDataType dt) {
            this._dt = dt;
        }
        /// <summary>
        /// get a datatype for this element
        /// </summary>
        /// <returns></returns>
        public virtual IDataType GetDataType()
        {
            if (this._dt == null){
                throw new ParserStatusException(DB_STATUS.E_TYPE_UNDEFINED, "E2150-02: "+
                    "SQL: datatype for bucket [" + this.GetType().Name + "] in " + 
                    this.GetReparseableString().Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " is undefined.");
            }
            return this._dt;
        }

        /// <summary>
        /// gets if this element is constant to the query
        /// 
        /// </summary>
        /// <returns>
        /// </returns>
        protected virtual bool GetIsConstant()
        {
            return false;
        }
        /// <summary>
        /// Generates the variable code.
        /// </summary>
        /// <param name="context">The context.</param>
        public virtual void AllocateVariables(StatementContext context)
        {
        }
    }

    static class BucketComparer {
        /// <summary>
        /// Cases in which we deem two expressions equivalent
        /// 
        /// 0) the same bucket, such as an ORDER BY expression looked up in the values it was added to
        /// 1) two columns from the same alias with the same name
        /// 2) two matching aggregate calls where their argument are equivalent
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        /// <returns></returns>
        public static bool IsExpressionEquivalent(this Bucket left, Bucket right) {
            var equivalent = false;

            // Labels are removed first, so "x AS y" compares equal to x.
            left = Simplify(left);
            right = Simplify(right);
            if (ReferenceEquals(left, right)) {
                equivalent = true;
            }
            else if (left is IQueryColumn t && right is IQueryColumn s) {
                equivalent = t.Alias == s.Alias && t.Name == s.Name;
            } 

            else if (left is AggregateFunction lagg && right is AggregateFunction ragg) {
                equivalent = lagg.Name == ragg.Name && IsExpressionEquivalent(lagg.Argument, ragg.Argument);
            }
            else if (left.GetType() == right.GetType()) {
                Common.Log.Restraint("R4201-10: bucket compare ([{0}], [{1}]) was not supported.",
                    left.GetType().Name, right.GetType().Name);
            }

            return equivalent;
        }

        /// <summary>
        /// Removes nested labels recursively down to the first unlabeled node.
        /// </summary>
        private static Bucket Simplify(Bucket argument)
        {
            // remove labels
            if (argument is Expressions.LabeledExpression labeled) {
                return Simplify(labeled.Item);
            }
            return argument;
        }
    }
}
