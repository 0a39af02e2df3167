using SQL2DB.Extensions;
using SQL2DB.Language.Abstract;
using SQL2DB.Op.Load;
using SQL2DB.Parser;


namespace SQL2DB.Language
{
    /// <summary>
    /// Emits its multiplier as a 64-bit integer constant.
    /// </summary>
    class TimeInterval : Bucket,IGenerateCode
    {
        #region Public Properties

        public long Multiplier
        {
            get;
        }

        #endregion

        #region Public Constructors

        public TimeInterval(long multiplier)
        {
            this.Multiplier = multiplier;
        }

        #endregion


        /// <summary>
        /// This is for informational purposes
        /// </summary>
        public override void GetReparseableString(IRewriteContext sb)
        {
            // Written as a comment plus a number, so the reparsed text holds only the multiplier
            // value.
            sb.Write("/* multiplier */ " + Multiplier);
        }

        public void Emit(StatementContext context) => context.Emit(new LoadInt64(Multiplier));
    }
}
