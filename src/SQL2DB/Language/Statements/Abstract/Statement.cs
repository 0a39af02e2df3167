using Common;
using SQL2DB.Diagnostics;
using SQL2DB.LogicalSchema;
using SQL2DB.Language.Procedures;
using SQL2DB.Language.DML;


namespace SQL2DB.Language.Statements.Abstract
{
	/// <summary>
    /// Root class for all classes that implement statements.
    /// </summary>
    internal abstract class Statement : Bucket, IStatement, IAllocateVariables
	{
		/// <summary>
		/// Shared by all statements and never reset, so IDs are unique within the process and start
		/// at 1.
		/// </summary>
		static int _idseed;

		public abstract void Emit(StatementContext context);

        /// <summary>
        /// The index of the first value in the stack frame.
        /// </summary>
        public int StackIndexStart { get; set; }

		public int ID { get; private set; }

		protected Statement()
        {
			ID = ++(_idseed);
		}

		public override string ToString()
        {
			return this.GetType().Name + "(L" + ID + ")";
		}

        protected override bool Verbose
        {
            // Tracing is on when the base switch or the query plan trace flag is enabled.
            get { return base.Verbose
                || ClassTrace.IsTraceEnabled(typeof(QueryPlanTraceFlag)); }
        }

        protected bool ShowPlan
        {
            get { return this.Verbose; }
        }
	}
}
