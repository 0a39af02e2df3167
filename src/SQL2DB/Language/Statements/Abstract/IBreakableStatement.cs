/*
 * Exposes the Exit and Continue Label targets of a statement that can be broken out of.
 */
using SQL2DB.Op;
using Op = SQL2DB.Op;

namespace SQL2DB.Language.Statements.Abstract
{
    internal interface IBreakableStatement
    {
        public Label Exit
        {
            get;
        }

        public Label Continue
        {
            get;
        }
    }
}
