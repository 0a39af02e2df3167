using SQL2DB.Tokens;
using SQL2DB.PhysicalSchema;
using SQL2DB.Attributes;

namespace SQL2DB.QueryPlanning
{
    /// <summary>
    /// Get the cursor direction configuration.
    /// </summary>
    public enum CursorDirection
    {
        /// <summary>
        /// First member, so the default value of the enum is AnyDirection.
        /// </summary>
        AnyDirection,
        Forward,
        Reverse,
    }
}
