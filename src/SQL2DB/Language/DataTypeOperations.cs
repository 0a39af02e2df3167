using SQL2DB.Interfaces;
using SQL2DB.LogicalSchema;
using System;

namespace SQL2DB.Language
{
    internal class DataTypeOperations
    {
        /// <summary>
        /// Returns the common type of two operands; differing types are not supported yet.
        /// </summary>
        public static IDataType SelectResultType(IDataType left, IDataType right)
        {
            // [!] This is only a cheap simplification which will only work with simple data types, 
            //     if we did not have any side effects on the evaluation of intermediate values (which
            //     would be fine in an interpreter).
            if (left == null) return right; // the op methods assume that left is non-null; 
                                            // in this case, it will always equal to the right part, 
                                            // therefor not changing anything.
            if (left.TypeID == right.TypeID)
                return left;
            // Operands of different type ids reach this point and throw.
            throw new NotImplementedException();
        }
    }
}
