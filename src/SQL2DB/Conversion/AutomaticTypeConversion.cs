/*
 * Makes two operand buckets type-compatible by wrapping one of them in an ImplicitConversion to
 * the other's type, which replaces the caller's reference. The left side is tried first, and the
 * right side only if the left cannot convert. If neither can, a warning is logged and false comes
 * back with both buckets unchanged.
 */
using Common;

using SQL2DB.Interfaces;
using SQL2DB.Language;
using SQL2DB.Language.Expressions;
using SQL2DB.LogicalSchema;
using SQL2DB.DataTypes;

namespace SQL2DB.Conversion
{
    class AutomaticTypeConversion
    {
        /// <summary>
        /// This method will change them.
        /// </summary>
        public bool Implement(ref Bucket bleft, ref Bucket bright)
        {
            bool ok = false;
            var tleft = bleft.GetDataType();
            var tright = bright.GetDataType();
            
            // An undefined left type always converts, so when both types are undefined the left
            // bucket is the one wrapped.
            if (ConversionExists(tleft, tright))
            {
                bleft = new ImplicitConversion(bleft, tright);
                ok = true;
            }
            else
            {
                if (ConversionExists(tright, tleft))
                {
                    bright = new ImplicitConversion(bright, tleft);
                    ok = true;
                }
                else
                {
                    Log.Warning("W4252-03: no implicit type conversion for ({0}, {1}).", tleft, tright);
                }
            }
            return ok;
        }

        /// <summary>
        /// Only two conversions exist: from an undefined type to anything, and from INT to BIGINT.
        /// For example (INT, BIGINT) wraps the left and (BIGINT, INT) wraps the right.
        /// </summary>
        private bool ConversionExists(IDataType left, IDataType right)
        {
            bool ok = false;
            if (left is DataTypes.UndefinedDataType)
            {
                ok = true;
            }
            else
            {
                if (left is INT)
                {
                    if (right is BIGINT)
                    {
                        ok = true;
                    }
                }
            }
            return ok;
        }
    }
}
