/*
 * Maps each supported function identifier to the data type of its result. Most cases build a fresh
 * type through DataTypeFactory, and several identifiers share a case. An identifier with no case
 * throws NotSupportedException, so every newly supported function needs an entry here.
 */
using Common;
using SQL2DB.DataTypes.Abstract;
using SQL2DB.Factory;

namespace SQL2DB.PhysicalSchema
{
    internal static class FunctionIdentifierExtension
    {
        public static DataType GetReturnType(this FunctionIdentifier id)
        {
            switch (id)
            {
                case FunctionIdentifier.GETUTCDATE:
                case FunctionIdentifier.DATEADD:
                    return DataTypeFactory.Create(DataTypeIdentifier.DATETIME);
                case FunctionIdentifier.DATALENGTH:
                case FunctionIdentifier.DATEDIFF:
                case FunctionIdentifier.LEN:
                    return DataTypeFactory.Create(DataTypeIdentifier.INT);
                case FunctionIdentifier._GET_IDENTITY:
                    return DataTypeFactory.Create(DataTypeIdentifier.INT);
                case FunctionIdentifier._GET_ROWCOUNT:
                case FunctionIdentifier._GET_TRANCOUNT:
                    return DataTypeFactory.Create(DataTypeIdentifier.INT);
                case FunctionIdentifier.COALESCE:
                    // COALESCE does not get a factory type; it gets a new UndefinedDataType.
                    return new DataTypes.UndefinedDataType();
                case FunctionIdentifier.SUBSTRING:
                    return DataTypeFactory.Create(DataTypeIdentifier.VARCHAR);
                default:
                    // Any identifier not listed above ends here, and its name appears quoted in
                    // the message.
                    throw new System.NotSupportedException("E2138-11: no return type defined for function " + id.ToString().Quote() + ".");
            }
        }
    }
}
