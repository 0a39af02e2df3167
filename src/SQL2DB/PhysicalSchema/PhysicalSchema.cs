using System;
using System.Runtime.InteropServices;
using SQL2DB.Tokens;
using SQL2DB.Attributes;
using SQL2DB.QueryPlanning;

namespace SQL2DB.PhysicalSchema
{	
    /// <summary>
    /// Numeric values are the wire encoding shared with the virtual machine, so existing members
    /// must keep their numbers and new ones take unused values.
    /// </summary>
    [VmCName("VM_NID")]
    public enum SchemaSyntaxIdentifier
    {
        /// <summary>
        /// Semantic: terminate enumeration of schemas.
        /// </summary>
        Terminator = 0,
        /// <summary>
        /// Semantic: fields starting up a schema record.
        /// </summary>
        Schema = 1,
        /// <summary>
        /// Semantic: Fields starting a table definition.
        /// </summary>
        Table = 2,
        /// <summary>
        /// Semantic: Fields starting a procedure definition.
        /// </summary>
        Procedure = 3,
        /// <summary>
        /// Semantic: Fields starting a column definition.
        /// </summary>
        Column = 4,
        /// <summary>
        /// Semantic: Fields starting an index definition.
        /// </summary>
        Index = 5,
        /// <summary>
        /// Semantic: Fields starting an index column definition.
        /// </summary>
        IndexColumn = 6,
        /// <summary>
        /// Members from here on carry no summary; their numbers still fix the encoding and must not
        /// be reordered.
        /// </summary>
        EndOfSchema = 7,
        RecordLayout = 8,
        ObjectName = 9,
        ByteCode = 10,
        SpoolerDefinition = 11,
        Ordering = 12,
    }

    /// <summary>
    /// Four 16-bit counts describing a procedure before its byte code; each is limited to 0..65535.
    /// </summary>
    public struct VM_PROCEDURE_BEGIN
    {
        public ushort NumberOfParameters;
        public ushort NumberOfVariables;
        public ushort StackReserve;
        public ushort MemoryRequired; 
    }
    /// <summary>
    /// Field order fixes the layout read by the virtual machine, so Padding keeps the last field in
    /// its place and must stay.
    /// </summary>
    public struct VM_LIBRARY_SETTINGS
    {
        public uint DefaultStackByteSize;
        public uint DefaultVDATAByteSize;
        public uint Padding;
        public uint MaximumProcedureCodeLength;        
    }   
    /// <summary>
    /// Pack=1 removes alignment padding, so the struct is exactly 8 bytes: three ushort fields and
    /// one short.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct VM_CURSOR_OPEN
    {
        public ushort SchemaID;
        public ushort TableID;
        public ushort IndexNumber;
        /// <summary>
        /// Signed, unlike the other fields, so it can hold a negative stack index.
        /// </summary>
        public short StackIndex;

    }

    /// <summary>
    /// Flag values are not in numeric order: FieldName is 2 and MaximumLength is 4, so a combined
    /// mask such as 1|4 = 5 means length plus maximum length.
    /// </summary>
    public enum VM_RECORD_FIELD_FLAGS
    {
        None = 0,
        FieldLength = 1,
        MaximumLength = 4,
        FieldName = 2
    }

    /// <summary>
    /// Bit flags that may be combined; for example Updateable|Reverse is 6.
    /// </summary>
    public enum VM_CURSOR_FLAGS
    {
        None = 0,
        AllIndexes = 1,
        Updateable = 2,    
        Reverse = 4,
    }

    /// <summary>
    /// Codes 0x00 to 0x14 are the operator bytes emitted into byte code; renumbering changes the
    /// meaning of compiled procedures.
    /// </summary>
    public enum OperatorIdentifier
    {
        Identity = 0x00,
        CompareEquality = 0x01,
        CompareInequality = 0x02,
        CompareLess = 0x03,
        CompareLessEqual = 0x04,
        CompareGreaterEqual = 0x05,
        CompareGreater = 0x06,
        LogicalAND = 0x07,
        LogicalNOT = 0x08,
        LogicalOR = 0x09,
        IsNull = 0x0A,
        ArithmeticAddition = 0x0B,
        ArithmeticMultiplication = 0x0C,
        ArithmeticSubtraction = 0x0D,
        ArithmeticModulo = 0x0E,
        ArithmeticDivision = 0x0F,
        ArithmeticNegation = 0x10,
        BitwiseOR = 0x11,
        BitwiseAND = 0x12,
        BitwiseNOT = 0x13,
        Like = 0x14,
    }


    /// <summary>
    /// Packed to 8 bytes: a 32-bit function identifier followed by two 16-bit fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct VM_CALL_VARG
    {
        public uint FunctionIdentifier;
        public ushort ResultDataType;
        public ushort ArgumentCount;
    }
}
