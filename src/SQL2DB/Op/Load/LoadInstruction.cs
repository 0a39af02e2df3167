using SQL2DB.Language;
using SQL2DB.DataTypes;
using SQL2DB.DataTypes.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.Op.Load
{
    /// <summary>
    /// Pushes a primitive value onto the stack.
    /// </summary>
    public abstract class LoadInstruction : Instruction
    {
        #region Members

        /// <summary>
        /// Each subclass must set this in its constructor. DataType returns it unchanged.
        /// </summary>
        protected DataType _dt;

        #endregion

        #region Properties

        /// <summary>
        /// Every load pushes exactly one value.
        /// </summary>
        public override int Balance { get { return 1; } }

        /// <summary>
        /// Used only for the printed form. May be null, for example for LoadNull.
        /// </summary>
        public abstract string StringValue { get; }

        public DataType DataType { get { return _dt; } }

        /// <summary>
        /// Gets or sets a value that tags the pushed data as command data, or non coparsable literal.
        /// </summary>
        public bool IsCommandData { get; set; }

        #endregion

        #region Construction

        protected LoadInstruction()
        {
        }

        #endregion
        /// <summary>
        /// What data is the instruction setting up for.
        /// </summary>
        /// <returns>Returns the data type of the primitive value.</returns>
        public DataType GetDataType()
        {
            return _dt;
        }

        protected override string DecorateToString(string result)
        {
            // Command data is prefixed with COMDAT in the printed form.
            return base.DecorateToString(result) + (IsCommandData ? "COMDAT " : "") + StringValue;
        }
    }
}
