/*
 * Maps data type names and type identifiers to concrete DataType classes and creates instances of
 * them. The static constructor builds both lookup tables once, instantiating each listed class to
 * read its TypeID. The Create overloads then look up a name or an identifier and return a new
 * instance on every call. They throw APIStatusException when nothing matches. BIT, INT and
 * UNDEFINED are single shared instances.
 */
using Common;
using SQL2DB.DataTypes;
using SQL2DB.DataTypes.Abstract;
using SQL2DB.DataTypes.Network;
using SQL2DB.Exceptions;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;
using System;
using System.Collections.Generic;

namespace SQL2DB.Factory
{
    internal static class DataTypeFactory
    {
        /// <summary>
        /// Keys are class names compared case-sensitively, while Create upper-cases its input, so
        /// only class names written entirely in upper case can be found by name.
        /// </summary>
        private static readonly Dictionary<string, Type> _mapname;
        /// <summary>
        /// If two listed classes reported the same TypeID, the one later in the list would replace
        /// the earlier one.
        /// </summary>
        private static readonly Dictionary<DataTypeIdentifier, Type> _mapid;

        public static IDataType BIT { get; }
        public static IDataType INT { get; }
        public static IDataType UNDEFINED { get; }

        static DataTypeFactory()
        {
            _mapname = new Dictionary<string, Type>();
            _mapid = new Dictionary<DataTypeIdentifier, Type>();

            Type[] types = new[]
            {
                typeof(INT), typeof(DATETIME), typeof(DATETIME2), typeof(VARCHAR), typeof(BINARY), typeof(VARBINARY), typeof(BIGINT), typeof(IMAGE), typeof(TEXT), typeof(BIT), typeof(NVARCHAR), typeof(FLOAT),
                typeof(TEXT_NetworkBlob), typeof(IMAGE_NetworkBlob), typeof(NullDataType)
            };

            foreach(var type in types)
            {
                // Each listed class needs a public parameterless constructor. The instance is used
                // only to read its TypeID and is then dropped.
                var dt = (DataType)Activator.CreateInstance(type)!;
                _mapname[type.Name] = type;
                _mapid[dt.TypeID] = type;
            }

            BIT = new BIT();
            INT = new INT();
            UNDEFINED = new UndefinedDataType();
        }

        public static DataType Create(string typename)
        {
            Type? type;
            // Upper-casing makes lookups independent of the caller's casing; e.g. "varchar" finds
            // VARCHAR.
            string name = typename.ToUpper();

            // Convert DATETIME alias to DATETIME2, for backward-compatibility.
            if (name == "DATETIME")
            {
                // As a result, the DATETIME class is never created by name, only through its
                // identifier.
                name = "DATETIME2";
            }

            if (!_mapname.TryGetValue(name, out type))
            {
                throw new APIStatusException(
                    DB_STATUS.E_TYPE_NAME_UNDEFINED,
                    "E4195-02: unsupported datatype " + name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ", no corresponding built-in type found."); // NOTRANS
            }

            // A new instance is created on every call.
            return (DataType)Activator.CreateInstance(type!)!;
        }

        public static DataType Create(DataTypeIdentifier dbtypeid)
        {
            DataType dt;

            // Undefined is handled apart because it has no entry in the id map.
            if (dbtypeid == DataTypeIdentifier.Undefined)
            {
                dt = new UndefinedDataType();
            }
            else
            {
                Type? type;

                if (!_mapid.TryGetValue(dbtypeid, out type))
                {
                    // This fails for any identifier whose class is not in the list in the static
                    // constructor.
                    throw new APIStatusException(
                        DB_STATUS.E_TYPE_UNDEFINED,
                        "E4195-03: unsupported datatype " + dbtypeid.ToString().Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ", no corresponding built-in type found."); // NOTRANS
                }

                dt = (DataType)Activator.CreateInstance(type!)!;
            }

            return dt;
        }
    }
}
