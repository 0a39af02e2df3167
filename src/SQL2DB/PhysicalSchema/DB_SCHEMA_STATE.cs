namespace SQL2DB.PhysicalSchema
{
    /// <summary>
    /// Schema load phases in order, up to Ready and Modification.
    /// </summary>
    public enum DB_SCHEMA_STATE
    {
        Initial = 0,
        NotLoaded = 1,
        IdentifierAssigned = 2,
        Inserted = 3,
        DescriptorPresent = 4,
        DescriptorValidate = 5,
        DescriptorLoad = 6,
        DescriptorToHeader = 7,
        ArrayAllocated = 8,
        Modified = 9,
        ProceduresLoaded = 10,
        /// <summary>
        /// Ready for operations
        /// </summary>
        Ready = 11,
        /// <summary>
        /// Ready, and modification cursor is open
        /// </summary>
        Modification = 12
    }
}
