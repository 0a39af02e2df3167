using System;
using Common;
using Op = SQL2DB.Op;

namespace SQL2DB.PhysicalSchema
{
    /// <summary>
    /// Identifier for built-in funcions
    /// </summary>
    public enum FunctionIdentifier
    {
        /// <summary>
        /// Undefined
        /// </summary>
        Undefined			            = 0,

        /// <summary>
        /// Get the current date/time in UTC
        /// </summary>
        GETUTCDATE			            = 1,

        /// <summary>
        /// Read the variable containing the last inserted identity value
		/// for the current connection.
		/// 
		/// Use only after the insert statement
		/// </summary>
		_GET_IDENTITY		            = 2,
        
        /// <summary>
		/// Read the variable containing the previous statement rowcount
		/// for the current connection.
        /// </summary>
        _GET_ROWCOUNT		            = 3,

        /// <summary>
        /// returns the number of bytes used to represent any expression.
		/// 
		/// TYPE :text,image,VARCHAR(N), VARBINARY(N) -> INT
		/// ARGUMENT :where data :
		///     text -> always 20 byes
		///     image -> always 20 bytes
		///     VARCHAR(N) - the lesser of (N) or actual size of data in char pos
		///     VARBINARY(N) - the besser of (2N) or actual size of data in char pos
        /// </summary>
        DATALENGTH			            = 4,

		DATEADD			                = 5,

		DATEDIFF			            = 6,        

        /// <summary>
        ///
        /// CONVERT :
        ///
        /// 
        /// TYPES :
        /// 
        /// VARCHAR(N) -> DATETIME
        /// DATETIME -> VARCHAR(N)
        /// VARCHAR(N) -> CHAR(N) | VARCHAR(N) | INT
        /// INT -> VARCHAR(N) | CHAR(N)
        /// CHAR(N) -> INT
        /// 
        /// ARGUMENTS : source
        ///             format code
        ///             
        /// </summary>
        CONVERT			                = 7,

		/// <summary>
		///
		/// LEN()
		///
		/// 
		/// Returns the number of characters in a string, as an INTEGER.
		///
		/// PARAMETERS :
		///
		///		Type -> Characters
		///		CHAR(n) -> n
		///		VARCHAR(n) -> 2 + n
		///		TEXT -> (2 + 18 + internal buffer size * 4)
		///		BINARY(n) -> n
		///		VARBINARY(n) -> 2 + n
		///		IMAGE -> (2 + 20 + internal buffer size * 4)
		///		DATETIME -> 8
		///		INT -> 4
		/// </summary>
		LEN			                    = 8,
		
		/// <summary>
		///
		/// SUBSTRING()
		///
		/// 
		/// Extracts a substring from a CHAR, VARCHAR or TEXT datastream.
		/// 
		/// PARAMETERS :
		///
		///		TYPE :
		///		CHAR, VARCHAR(N) -> VARCHAR(N)
		///		TEXT                 -> TEXT
		///
		///		ARGUMENTS :
		///
		///		source to be cut up
		///		start address (byte position for char, character position for text)
		///		length of substring (byte count for char, character count for text)
		///
		///  WHERE : 
		/// 
		///      if character type streamable as TEXT then
		///             offset = start * 4
		///             count = length * 4
		///      else
		///             offset = start - 1
		///             count = length
		///       if offset + count = len then
		///            count = len - offset
		///       else count = MAXLEN(type) - offset
		///       if count == 0 then result is NULL
		///       else -> 
		///            result = extract from source, count chars at offset offset
		/// </summary>
		SUBSTRING                       = 9,

        
        /// <summary>
        /// Gets the number of active transactions for this connection
        /// </summary>
        _GET_TRANCOUNT                  = 10,

        
        /// <summary>
        /// The value of this code is used to determine if the function call would 
        /// be a thunk function call (Using Alloc and Release)
        /// </summary>
        UseCallVar                      = 4096,

        /// <summary>
        ///
        /// Coalesce
        ///
        /// COALESCE(NULL, 1, 2) => 1
        /// </summary>
        COALESCE			                = 4097,
    }
}
