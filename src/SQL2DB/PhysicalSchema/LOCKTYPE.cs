using SQL2DB.Language.Procedures;

namespace SQL2DB.PhysicalSchema
{
    /// <summary>
    /// Lock strength asked of the engine.
    /// </summary>
    public enum LOCK_MODE
    {
        /// <summary>
        /// The engine will obtain a "writeable" lock.
        /// </summary>
        LockExclusive       = 0,
        /// <summary>
        /// The engine will obtain a "readonly" lock.
        /// </summary>
        LockShared          = 1,
        /// <summary>
        /// No lock taken.
        /// </summary>
        LockNil             = 2,
    }

    /// <summary>
    /// Scope of the lock.
    /// </summary>
    public enum LOCK_TYPE
    {
        LockDatabase        = 1,
        LockSchema          = 2,        
        LockTable           = 5,
        LockProcedure       = 7,
        LockFileId          = 10,
        LockString          = 11
    }
}
