/*
 * vdb.h - stand-in for the native libdb.dll virtual machine of SQL2DB (shared declarations).
 *
 * The real library is not in the repository. This stand-in sits behind the same P/Invoke surface
 * (src/SQL2DB/Interop/VirtualMachine.cs, NativeMemoryHelper.cs, BlockDeviceCallback.cs): it runs
 * the byte code the SQL2DB compiler sends, keeps the catalog and table data in the container's
 * files through the block-device callbacks, and answers in the formats VmCodeReader reads.
 */
#ifndef VDB_H
#define VDB_H

#include <stdint.h>
#include <stddef.h>
#include <stdlib.h>
#include <string.h>
#include <stdio.h>

#define VDB_API __attribute__((visibility("default")))

/* data type identifiers (PhysicalSchema/DataTypeIdentifier.cs); cursor and spooler mark stack slots */
enum
{
	T_UNDEF = 0, T_INT = 1, T_DATETIME = 2, T_VARCHAR = 4, T_BINARY = 5, T_VARBINARY = 6, T_BIGINT = 7,
	T_IMAGE = 10, T_TEXT = 11, T_BIT = 12, T_FLOAT = 14, T_NULL = 32, T_NCHAR = 33, T_NBINARY = 34,
	T_CURSOR = 48, T_SPOOLER = 49
};

/* DB_STATUS values (PhysicalSchema/DB_STATUS.cs) */
enum
{
	S_OK = 0,
	E_UNIQUE_KEY_VIOLATION = 0x192, E_CURSOR_STATE = 0x193, E_NULL_VALUE = 0x194,
	E_INSUFFICIENT_RESOURCES = 0x195, E_CURSOR_NOT_UPDATEABLE = 0x19C, E_INVALID_PARAMETER = 0x19D,
	E_INVALID_INDEX_ID = 0x1AA, E_INVALID_TABLE_ID = 0x1B5, E_SCHEMA_NOT_FOUND = 0x1C2,
	E_NOT_IMPLEMENTED = 0x1C4, E_STACK_OVERFLOW = 0x1C5, E_SCHEMA_EXISTS = 0x1C6,
	E_TABLE_EXISTS = 0x1C7, E_INVALID_DATA_TYPE = 0x1C8, E_SCHEMA_MALFORMED = 0x1C9,
	E_RECORD_LAYOUT_MALFORMED = 0x1CA, E_INTEGER_OVERFLOW = 0x1CB, E_FUNCTION_UNDEFINED = 0x1CC,
	E_CURSOR_INVALID = 0x1D1, E_CATALOG_NOT_FOUND = 0x1D3, E_PROCEDURE_NOT_FOUND = 0x1D6,
	E_INVALID_INSTRUCTION = 0x1D7, E_TABLE_STATE_INVALID = 0x1D8, E_SPOOLER_STATE = 0x1DB,
	E_ROWCOUNT_LIMIT_NOT_SET = 0x1DC, E_OS_ERROR = 0x1E0, E_RECORD_LAYOUT = 0x1E1,
	E_MORE_THAN_ONE_RECORD = 0x1E2, E_RECORD_NOT_FOUND = 0x1E3, E_INCOMPATIBLE_DATA_TYPE = 0x1E6,
	E_TRANSACTION_COMPLETED = 0x1E9, E_RAISERROR = 0x1EC, E_PARAMETER_MISSING = 0x1F7,
	E_CATALOG_NO_CURRENT = 0x1F8, E_PROCEDURE_EXISTS = 0x1F9, E_DEVICE_NOT_FOUND = 0x1DD,
	E_VARIABLE_EXPECTED = 0x1E4, E_BAD_TYPE_ID = 0x1CD, E_SPOOLER_SORT_LAYOUT = 0x1DF, E_FIELD_OVERFLOW = 0x19A, E_INVALID_FIELD_ID = 0x19B, E_INVALID_DATA_CLASS = 0x1D0, E_BAD_CONTEXT = 0x1D5
};

/* instruction codes (Interop/InstructionCode.cs) */
enum
{
	OP_Go = 0, OP_CatalogOpen = 16, OP_CatalogClose = 17, OP_CatalogMount = 18, OP_CatalogUnMount = 19,
	OP_Pop = 32, OP_UnaryOperation = 33, OP_Duplicate = 34, OP_ConvertValue = 35, OP_BinaryOperation = 36,
	OP_Print = 37, OP_Call = 38, OP_TransactionBegin = 39, OP_TransactionComplete = 40, OP_Dbcc = 41,
	OP_OptionSet = 42, OP_CallVarg = 43, OP_LockSelect = 44,
	OP_Jump = 48, OP_BranchIfFalse = 49, OP_BranchIfTrue = 50,
	OP_LoadNull = 64, OP_LoadInt64 = 65, OP_LoadInt32 = 66, OP_LoadString = 67, OP_LoadFloat = 68,
	OP_LoadBinary = 69, OP_LoadDateTime = 70, OP_LoadImage = 71,
	OP_VariableInit = 80, OP_VariableSet = 81, OP_VariableGet = 82, OP_VariableWrite = 83, OP_VariableIncrement = 84,
	OP_CursorOpen = 96, OP_CursorSelect = 97, OP_CursorMove = 98, OP_CursorInsert = 99, OP_CursorDelete = 100,
	OP_CursorUpdate = 101, OP_CursorGetField = 102, OP_CursorSetField = 103, OP_CursorClose = 104,
	OP_CursorClear = 105, OP_CursorGetProperty = 106,
	OP_ProcedureEnter = 112, OP_ProcedureBegin = 113, OP_ParameterLoad = 114, OP_ProcedureLeave = 115,
	OP_ProcedureReturn = 116,
	OP_RecordSetHeader = 128, OP_RecordBegin = 129, OP_RecordSelect = 130, OP_RecordSetTrailer = 131,
	OP_RecordSetComplete = 132, OP_OutputSetField = 133, OP_RecordOutput = 134, OP_RecordEnd = 135,
	OP_RowCountReset = 144, OP_RowCountIncrement = 145, OP_RowCountComplete = 146, OP_RowCountSetLimit = 147,
	OP_RowCountBranch = 148,
	OP_ExecuteNoResult = 160, OP_ExecuteWithResult = 161, OP_StatementCompleted = 162, OP_AggregateAccumulate = 163,
	OP_SchemaRead = 176, OP_SchemaData = 177, OP_SchemaCreateTable = 178, OP_SchemaModified = 179,
	OP_SchemaCreateProcedure = 180, OP_SchemaCreateSchema = 181, OP_SchemaDropTable = 182,
	OP_SpoolerCreate = 192, OP_SpoolerOpen = 193, OP_SpoolerMove = 194, OP_SpoolerGetField = 195,
	OP_SpoolerClose = 196, OP_SpoolerSort = 197, OP_SpoolerOutput = 198,
	OP_DumpTable = 208, OP_RaiseError = 224, OP_RaiseErrorIfFalse = 225, OP_RaiseErrorIfTrue = 226,
	OP_Warning = 227, OP_TraceControl = 1008
};

/* operator identifiers (PhysicalSchema.cs OperatorIdentifier) */
enum
{
	O_Identity = 0, O_Eq = 1, O_Ne = 2, O_Lt = 3, O_Le = 4, O_Ge = 5, O_Gt = 6, O_And = 7, O_Not = 8,
	O_Or = 9, O_IsNull = 10, O_Add = 11, O_Mul = 12, O_Sub = 13, O_Mod = 14, O_Div = 15, O_Neg = 16,
	O_BitOr = 17, O_BitAnd = 18, O_BitNot = 19, O_Like = 20
};

/* one value: on the stack and in variables it lives in the command arena, in rows it is malloc'd */
typedef struct VALUE
{
	int type;           /* data type identifier */
	int isnull;
	int len;            /* byte length of character and binary data */
	int decl;           /* declared type of a variable slot, 0 when none */
	union { int64_t i; double f; char *p; void *o; } u;
} VALUE;

typedef struct COLUMN
{
	char *name;
	int type;
	int maxlen;
	int flags;          /* DB_FIELD_DESC_FLAGS: 1 optional (nullable), 4 identity */
} COLUMN;

typedef struct ROW
{
	int deleted;
	struct ROW *nextfree;
	VALUE v[];
} ROW;

typedef struct INDEX
{
	char *name;
	int ncols;
	int col[16];        /* zero-based column numbers */
	int desc[16];
	int unique;
	int nrows, cap;
	ROW **rows;         /* kept in key order */
} INDEX;

struct SCHEMA;

typedef struct TABLE
{
	int id;
	char *name;
	int flags;          /* DB_TABLE_FLAGS */
	int ncols;
	COLUMN *cols;
	int nidx;
	INDEX *idx;         /* index 0 is the primary key and holds every row */
	int64_t identity;
	int dirty;
	int virt;           /* a system table whose rows are computed from the catalog */
	ROW *graveyard;     /* deleted rows, freed when the command ends */
	struct SCHEMA *schema;
	uint8_t *image;     /* the file image last read or written */
	size_t imagelen;
} TABLE;

typedef struct PROC
{
	int id;
	char *name;
	uint8_t *code;
	int codelen;
	char *sqltext;
} PROC;

typedef struct SCHEMA
{
	int id;
	char *name;
	int ntab;
	TABLE **tab;
	int nproc;
	PROC **proc;
} SCHEMA;

typedef struct CATALOG
{
	char *dir;
	char *name;
	int mounted;
	int nschema;
	SCHEMA **schema;    /* user schemas; the system schema is shared by all catalogs */
	int dirty;          /* catalog file must be written */
	int trancount;
	int ndropped;
	char **dropped;     /* files of dropped tables, emptied when the catalog is saved */
	uint8_t *image;
	size_t imagelen;
} CATALOG;

typedef struct RSHEADER
{
	int open;
	int internal;
	int nfields;
	int type[256];
	int count;
} RSHEADER;

/* one connection handle of VdbOpen */
typedef struct CONN
{
	CATALOG *cat;
	int trancount;
	int64_t identity;
	int rowcount, rowlimit, haslimit;
	int depth;
	VALUE *stk;
	int sp, cap;
	RSHEADER rs;
	uint8_t *out;
	size_t outlen, outcap, outpos;
} CONN;

/* byte stream reader over payloads (var-integers as written by Common.IntegerEncoding) */
typedef struct RD
{
	const uint8_t *p, *end;
	int err;
} RD;

typedef struct WR
{
	uint8_t *p;
	size_t len, cap;
} WR;

/* api.c */
void out_single(CONN *c, int op, int flags, int index);
void out_double(CONN *c, int op, int flags, int32_t value);
void out_var(CONN *c, int op, int flags, const void *data, int len);
void out_schema(CONN *c, const char *text);
void vdb_trace(const char *fmt, ...);
extern int vdb_instrace;
int bd_load(const char *dir, const char *name, uint8_t **data, size_t *len);
int bd_store(const char *dir, const char *name, uint8_t **image, size_t *imagelen, const uint8_t *data, size_t len);
void bd_close(const char *dir, const char *prefix);

/* util (value.c) */
void *ar_alloc(size_t n);
char *ar_strndup(const char *s, size_t n);
void ar_reset(void);
void *xmalloc(size_t n);
char *xstrdup(const char *s);
int64_t rd_var(RD *r);
char *rd_str(RD *r);
const uint8_t *rd_buf(RD *r, int *len);
int32_t le32(const uint8_t *p);
int16_t le16(const uint8_t *p);
int64_t le64(const uint8_t *p);
void wr_bytes(WR *w, const void *p, size_t n);
void wr_var(WR *w, int64_t v);
void wr_str(WR *w, const char *s);
void wr_text(WR *w, const char *fmt, ...);
int ci_equal(const char *a, const char *b);

/* values (value.c) */
int vclass(int type);
void val_null(VALUE *v, int type);
void val_int(VALUE *v, int type, int64_t i);
void val_str(VALUE *v, int type, const char *s, int len);
int val_convert(VALUE *v, int type);
int val_compare(const VALUE *a, const VALUE *b);
int val_binary(int op, int type, VALUE *l, VALUE *r, VALUE *res);
int val_unary(int op, int type, VALUE *a, VALUE *res);
char *val_text(const VALUE *v);
void val_keep(VALUE *dst, const VALUE *src);
void val_release(VALUE *v);
void val_arena(VALUE *dst, const VALUE *src);
int val_bare(const VALUE *v, uint8_t *buf, int max, int *type);
int64_t dt_now(void);
int dt_parse(const char *s, int len, int64_t *ticks);

/* catalog.c */
SCHEMA *sys_schema(void);
CATALOG *cat_mount(const char *dir, const char *name, int *status);
void cat_unmount(CATALOG *cat);
int cat_save(CATALOG *cat);
int cat_reload(CATALOG *cat);
char *cat_schema_text(CATALOG *cat);
int cat_ddl(CATALOG *cat, int op, const uint8_t *data, int len);
TABLE *cat_table(CATALOG *cat, int schemaid, int tableid);
PROC *cat_proc(CATALOG *cat, const char *name);
void cat_end_command(CATALOG *cat);
int tab_insert(TABLE *t, VALUE *vals, ROW **out);
int tab_update(TABLE *t, ROW *row, VALUE *vals);
void tab_delete(TABLE *t, ROW *row);
int idx_lower(INDEX *ix, const VALUE *key, int nkey, int upper);
int key_compare(INDEX *ix, const VALUE *rowvals, const VALUE *key, int nkey);

/* vm.c */
void vm_execute(CONN *c, const uint8_t *code, int len);

#endif
