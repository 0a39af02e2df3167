namespace SQL2DB.PhysicalSchema
{
    /// <summary>
    /// Low level data type identifiers
    /// 
    /// All type identifiers above NETWORK_NULL (32) are invalid, since the type from the client can be translated
    /// into one of the existing types.
    /// </summary>
    public enum DataTypeIdentifier : int
    {
        /// <summary>
        /// Subset of DB_TYPE_IDENTIFIER with matching values.
        /// </summary>
        Undefined       = 0,



        INT             = 1,
        DATETIME        = 2,
        VARCHAR         = 4,
        BINARY          = 5,
        VARBINARY       = 6,
        BIGINT          = 7,

        IMAGE           = 10,
        TEXT            = 11,
        BIT             = 12,
        FLOAT           = 14,

        // low level codes
        BasicLimit      = NETWORK_NULL,
        NETWORK_NULL    = 32,
        NETWORK_CHAR    = 33,
        NETWORK_BINARY  = 34
    }
}
