/*
 * Supplies the defaults for every database datatype: identifier, name, fixed part length, and
 * capability flags that subclasses override. Lengths go through SetMaximumLength, which refuses by
 * default, so WithMaximumLength only works on types that override it. Value extraction and
 * default-value loads throw unless overridden. The two integer helpers decode little-endian bytes
 * from a record buffer.
 */
using SQL2DB.Language;
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Load;
using SQL2DB.PhysicalSchema;
using System;

namespace SQL2DB.DataTypes.Abstract
{
    /// <summary>
    /// Base implementation of IDataType.  An instance of IDataType
    /// represents a database datatype,
    /// with information about things like maximum length and fixed length part.
    /// </summary>
    public abstract class DataType : IDataType, ISQLRewriteable
    {
        public abstract Type GetRuntimeType();

        public DataTypeIdentifier TypeID { get; }

        /// <summary>
        /// A type may be written under another identifier than TypeID. By default the two are the
        /// same.
        /// </summary>
        public virtual DataTypeIdentifier SerializeAsTypeID
        {
            get { return TypeID; }
        }

        public string TypeName
        {
            get { return TypeID.ToString(); }
        }

        public virtual int FixedPartLength { get; }

        public virtual int MaximumLength
        {
            get { return 0; }
        }

        public virtual int MaximumAllowableLength
        {
            get { return 0; }
        }

        public virtual bool HasLengthSpecification
        {
            get { return false; }
        }

        public virtual bool RequiresLengthSpecification
        {
            get { return false; }
        }

        public virtual bool IsFixedLengthWithSize
        {
            get { return false; }
        }

        public virtual string CType
        {
            get { return null; }
        }

        public virtual bool IsComparable
        {
            get { return true; }
        }

        public virtual bool IsImage
        {
            get { return false; }
        }

        public bool IsUndefined
        {
            get { return TypeID == DataTypeIdentifier.Undefined; }
        }

        public virtual bool IsLengthSpecified
        {
            get { return true; }
        }

        protected DataType(DataTypeIdentifier typeid,
            int fplength)
        {
            TypeID = typeid;
            FixedPartLength = fplength;
        }

        /// <summary>
        /// Fluent form of SetMaximumLength that changes this instance and returns it. It throws for
        /// types without length support.
        /// </summary>
        public DataType WithMaximumLength(int length)
        {
            SetMaximumLength(length);
            return this;
        }

        public virtual object ExtractRecordValue(byte[] buffer, int offset)
        {
            throw new NotImplementedException("E4405-24: datatype [" + GetType().Name + "] don't know how to extract.");
        }

        public virtual object ExtractBareValue(byte[] buffer)
        {
            throw new NotImplementedException("E4405-25: datatype [" + GetType().Name + "] don't know how to extract.");
        }

        /// <summary>
        /// Produces text that can be parsed back. A type named X with MaximumLength 20 gives "X
        /// (20)". The length shown is 0 unless MaximumLength is overridden.
        /// </summary>
        public virtual string GetReparseableString()
        {
            string output = TypeName;
            if (HasLengthSpecification)
            {
                output = output + " (" + MaximumLength + ")";
            }
            return output;
        }

        public virtual LoadInstruction DefaultValueLoadInstruction()
        {
            throw new NotSupportedException("E2468-25: SQL datatype [" + this + "] does not support default value.");
        }

        public virtual void SetMaximumLength(int maxlength)
        {
            throw new InvalidOperationException("E4241-11: datatype " + TypeName + " does not support length specification.");
        }

        /// <summary>
        /// Refuses every operator by default and logs at debug level. NumericDataType accepts its
        /// operator family first and falls back here.
        /// </summary>
        public virtual bool SupportsOperator(IOperator op)
        {
            Common.Log.Debug("W4241-12: datatype [{0}] does not support operator [{1}].", GetType().Name, op);
            return false;
        }

        /// <summary>
        /// Counts only the fixed part by default. Variable-length types add their maximum length.
        /// </summary>
        public virtual int GetMemorySpaceRequired()
        {
            return FixedPartLength;
        }

        /// <summary>
        /// Reads four bytes little-endian, so 01 02 00 00 gives 513. The fourth byte is shifted by
        /// 24 and can set the sign bit, giving a negative result.
        /// </summary>
        public int ExtractInt32(byte[] buffer, int offset)
        {
            int value = 0;
            for (int i = 0; i < 4; i++)
            {
                value = value | (buffer[offset + i] << (i * 8));
            }
            return value;
        }

        /// <summary>
        /// Accumulates in ulong so each shift of up to 56 bits works on an unsigned 64-bit value,
        /// then reinterprets the result as long. Eight 0xFF bytes give -1.
        /// </summary>
        public long ExtractInt64(byte[] buffer, int offset)
        {
            ulong value = 0;
            for (int i = 0; i < 8; i++)
            {
                ulong bx;
                bx = buffer[offset + i];
                bx = bx << (i * 8);
                value = value | bx;
            }
            return (long)value;
        }
    }
}
