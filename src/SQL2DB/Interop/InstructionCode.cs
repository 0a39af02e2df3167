/*
 * Numeric instruction codes with int underlying values, grouped into families. Each family sits
 * inside its own block of 16 values, so value / 16 is the same for every member of a family:
 * CursorUpdate 101 / 16 = 6, the same as CursorOpen 96 / 16. Because every value is explicit,
 * reordering members changes nothing, but a new code has to take an unused number inside its
 * family's block to keep this grouping.
 */
namespace SQL2DB.Interop
{
    public enum InstructionCode : int 
    {
        /// <summary>
        /// Go stands alone in block 0, which covers 0 to 15.
        /// </summary>
        Go =                    0,

        /// <summary>
        /// Catalog codes, block 16 to 31.
        /// </summary>
        CatalogOpen =           16,
        CatalogClose =          17,
        CatalogMount =          18,
        CatalogUnMount =        19,

        /// <summary>
        /// General codes from Pop to LockSelect, block 32 to 47, with 45 to 47 unassigned.
        /// </summary>
        Pop =                   32,
        UnaryOperation =        33,
        Duplicate =             34,
        ConvertValue =          35,
        BinaryOperation =       36,
        Print =                 37,
        Call =                  38,
        TransactionBegin =      39,
        TransactionComplete =   40,
        Dbcc =                  41,
        OptionSet =             42,
        CallVarg =              43,
        LockSelect =            44,

        /// <summary>
        /// Jump and branch codes, block 48 to 63.
        /// </summary>
        Jump =                  48,
        BranchIfFalse =         49,
        BranchIfTrue =          50,
        
        /// <summary>
        /// Load codes, one for each value kind, block 64 to 79.
        /// </summary>
        LoadNull =              64,
        LoadInt64 =             65,
        LoadInt32 =             66,
        LoadString =            67,
        LoadFloat =             68,
        LoadBinary =            69,
        LoadDateTime =          70,
        LoadImage =             71,

        /// <summary>
        /// Variable codes, block 80 to 95.
        /// </summary>
        VariableInit =          80,
        VariableSet =           81,
        VariableGet =           82,
        VariableWrite =         83,
        VariableIncrement =     84,

        /// <summary>
        /// Cursor codes, block 96 to 111.
        /// </summary>
        CursorOpen =            96,
        CursorSelect =          97,
        CursorMove =            98,
        CursorInsert =          99,
        CursorDelete =          100,
        CursorUpdate =          101,
        CursorGetField =        102,
        CursorSetField =        103,
        CursorClose =           104,
        CursorClear =           105,
        CursorGetProperty =     106,

        /// <summary>
        /// Procedure and parameter codes, block 112 to 127.
        /// </summary>
        ProcedureEnter =        112,
        ProcedureBegin =        113,
        ParameterLoad =         114,
        ProcedureLeave =        115,
        ProcedureReturn =       116,

        /// <summary>
        /// Record and record set codes, block 128 to 143.
        /// </summary>
        RecordSetHeader =       128,
        RecordBegin =           129,
        RecordSelect =          130,
        RecordSetTrailer =      131,
        RecordSetComplete =     132,
        OutputSetField =        133,
        RecordOutput =          134,
        RecordEnd =             135,

        /// <summary>
        /// Row count codes, block 144 to 159.
        /// </summary>
        RowCountReset =         144,
        RowCountIncrement =     145,
        RowCountComplete =      146,
        RowCountSetLimit =      147,
        RowCountBranch =        148,

        /// <summary>
        /// Execution, statement completion and aggregate codes, block 160 to 175.
        /// </summary>
        ExecuteNoResult =       160,
        ExecuteWithResult =     161,
        StatementCompleted =    162,
        AggregateAccumulate =   163,

        /// <summary>
        /// Schema codes, block 176 to 191.
        /// </summary>
        SchemaRead =            176,
        SchemaData =            177,
        SchemaCreateTable =     178,
        SchemaModified =        179,
        SchemaCreateProcedure = 180,
        SchemaCreateSchema =    181,
        SchemaDropTable =       182,

        /// <summary>
        /// Spooler codes, block 192 to 207.
        /// </summary>
        SpoolerCreate =         192,
        SpoolerOpen =           193,
        SpoolerMove =           194,
        SpoolerGetField =       195,
        SpoolerClose =          196,
        SpoolerSort =           197,
        SpoolerOutput =         198,
        
        /// <summary>
        /// DumpTable stands alone in block 208 to 223.
        /// </summary>
        DumpTable =             208,

        /// <summary>
        /// Error and warning codes, block 224 to 239.
        /// </summary>
        RaiseError =            224,
        RaiseErrorIfFalse =     225,
        RaiseErrorIfTrue =      226,
        Warning =               227,

        /// <summary>
        /// TraceControl lies far above the other codes, at 1008 = 63 * 16, the start of block 63.
        /// </summary>
        TraceControl =          1008,
    }
}
