namespace SQL2DB.PhysicalSchema
{
    /// <summary>
    /// Low level type identifiers
    /// 
    /// All type identifiers above NETWORK_NULL (32) are invalid, and used only at the serverside level to signal
    /// an underlying limited functionality physical type.
    /// </summary>
    public enum DB_TYPE_IDENTIFIER : int
    {
        /// <summary>
        /// Storage type codes; INT and INTEGER share value 1.
        /// </summary>
        NOTYPE          = 0,


        
        INTEGER         = 1,
        /// <summary>
        /// An alias of INTEGER with the same value.
        /// </summary>
        INT             = 1,        
        DATETIME        = 2,
        CHAR            = 3,
        VARCHAR         = 4,
        BINARY          = 5,
        VARBINARY       = 6,
        BIGINT          = 7,
        SMALLINT        = 8,
        UNIQUEIDENTIFIER = 9,
                        
        IMAGE           = 10,
        TEXT            = 11,
        BIT             = 12,

        NVARCHAR        = 13,
        FLOAT           = 14,

        // low level codes

        NETWORK_NULL    = 32,
        NETWORK_CHAR    = 33,
        NETWORK_BINARY  = 34
    }
}
