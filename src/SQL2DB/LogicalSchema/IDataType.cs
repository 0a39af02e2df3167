using System;
using SQL2DB.Op.Load;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.LogicalSchema
{
    /// <summary>
    /// Logical data type, tied to its physical encoding and its runtime representation.
    /// </summary>
    public interface IDataType
    {
        /// <summary>
        /// Name of the datatype
        /// </summary>
        public string TypeName
        {
            get;
        }

        /// <summary>
        /// Type identifier of this instance
        /// </summary>
        public DataTypeIdentifier TypeID
        {
            // SerializeAsTypeID can differ from TypeID when a type is stored as a more basic one.
            get;
        }

        /// <summary>
        /// Type identifier of the basic type that this type can be serialized as
        /// </summary>
        public DataTypeIdentifier SerializeAsTypeID
        {
            get;
        }

        /// <summary>
        /// Size of the fixed part of the record field
        /// </summary>
        public int FixedPartLength
        {
            // Fixed part only; variable data is stored after it.
            get;
        }

        /// <summary>
        /// Maximum length of the data, either the length specified, or if it is from a
        /// member of the range of unspecified lengths type, it is the maximum possible length.
        /// </summary>
        public int MaximumLength
        {
            // For example, VARCHAR(31) gives 31; a type with no length given gives the largest
            // length it allows.
            get;
        }

        /// <summary>
        /// Maximum allowable length of the data. If it is from a member of the range of unspecified lengths type,
        /// it is the maximum possible length for that member type.
        /// </summary>
        public int MaximumAllowableLength
        {
            get;
        }

        /// <summary>
        /// Get whether this instance represents a undefined length of an undetermined type
        /// </summary>
        public bool IsUndefined
        {
            get;
        }


        /// <summary>
        /// Get whether this type is an image, as a large object
        /// </summary>
        public bool IsImage
        {
            get;
        }

        /// <summary>
        /// Get whether this type was specified with a length, e.g. VARCHAR(31)
        /// </summary>
        public bool HasLengthSpecification
        {
            get;
        }

        /// <summary>
        /// Get whether the datatype REQUIRES a length specification
        /// </summary>
        public bool RequiresLengthSpecification
        {
            // When true and no length is given, the declaration lacks a required part.
            get;
        }

        /// <summary>
        /// Get whether this datatype IS specified with a length
        /// </summary>
        public bool IsLengthSpecified
        {
            get;
        }

        /// <summary>
        /// Generate the reparseable string, so that it can be used in a DDL
        /// statement.
        /// </summary>
        public string GetReparseableString();



        /// <summary>
        /// Extract a value from a buffer containing fully NSM-encoded record
        /// using this type format.
        /// </summary>
        public object ExtractRecordValue(byte[] buffer, int offset);

        /// <summary>
        /// Extract a bare value from a buffer. This does not expect the
        /// length preceding the variable portion. 
        /// </summary>
        /// <param name="buffer">The buffer, at the beginning of the variable data</param>
        public object ExtractBareValue(byte[] buffer);
        
        /// <summary>
        /// Get the CLR type that is used to represent values of this type.
        /// </summary>
        public Type GetRuntimeType();
        
        /// <summary>
        /// Get the number of bytes required in the evaluation stack, to represents
        /// a value of this type. This is a virtual value, and does not depend on
        /// the physical rep of the data type
        /// </summary>
        public int GetMemorySpaceRequired();
        
        /// <summary>
        /// Generate a load instruction that would load the default value for
        /// this type into the expression stack.
        /// </summary>
        public LoadInstruction DefaultValueLoadInstruction();
    }
}
