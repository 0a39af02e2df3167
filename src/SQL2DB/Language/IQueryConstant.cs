/*
 * Internal contract that reports through IsConstant whether an element is constant.
 */
using Common;

namespace SQL2DB.Language
{
    internal interface IQueryConstant
    {
        public bool IsConstant
        {
            get;
        }
    }
}
