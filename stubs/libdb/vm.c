/*
 * vm.c - stand-in for the native libdb.dll virtual machine of SQL2DB: the interpreter.
 *
 * Runs one command image: [parameter loads] ProcedureBegin VariableInit* LockSelect ProcedureEnter
 * ParameterLoad ... body ... ProcedureLeave ProcedureReturn (or a bare instruction sequence).
 * The stack grows upward; variable k of a frame is stk[fp - k] and cursor or spooler slot s is
 * stk[fp + 1 + s] (stack index -1 - s), as StatementContext numbers them. Instruction words and
 * operands follow src/SQL2DB/Op and Interop/InstructionCode.cs; replies follow VmCodeReader.
 */
#include "vdb.h"

typedef struct CURSOR
{
	TABLE *t;
	INDEX *ix;
	int flags;              /* VM_CURSOR_FLAGS: 1 all indexes, 2 updateable, 4 reverse */
	VALUE *search, *ins, *upd;
	char *sset, *iset, *uset;
	ROW **snap;             /* rows of the last select, in walk order */
	int n, pos;
	ROW *cur;
	int state;              /* 0 selected, 1 on a row, 2 past the end, 3 cleared */
} CURSOR;

typedef struct SPOOLER
{
	int nf;
	int nord, ord[16], desc[16];
	VALUE **rows;
	int n, cap, pos;
	VALUE *cur;
} SPOOLER;

typedef struct INS
{
	int op, flags, index, sindex, len, next;
	const uint8_t *data;
} INS;

typedef struct FRAME
{
	int base, argc, fp, nparams, nvars;
} FRAME;

static CATALOG *last_catalog;

static CATALOG *cur_cat(CONN *c)
{
	return c->cat ? c->cat : last_catalog;
}

static int decode(const uint8_t *code, int len, int at, INS *ins)
{
	uint32_t w;
	int cls;
	if (at + 4 > len)
		return E_INVALID_INSTRUCTION;
	w = (uint32_t)le32(code + at);
	cls = w >> 30;
	ins->op = (w >> 20) & 0x3FF;
	ins->flags = (w >> 14) & 63;
	ins->index = w & 0x3FFF;
	ins->sindex = (ins->index ^ 0x2000) - 0x2000;
	ins->data = code + at + 4;
	ins->len = cls == 1 ? 4 : cls == 3 ? ins->index : 0;
	ins->next = at + 4 + ((ins->len + 3) & ~3);
	return cls == 2 || ins->next > len ? E_INVALID_INSTRUCTION : 0;
}

static int push(CONN *c, const VALUE *v)
{
	if (c->sp == c->cap)
	{
		if (c->cap >= 1 << 20)
			return E_STACK_OVERFLOW;
		c->cap = c->cap * 2 + 256;
		c->stk = realloc(c->stk, c->cap * sizeof(VALUE));
	}
	c->stk[c->sp] = *v;
	c->stk[c->sp++].decl = 0;
	return 0;
}

static int pop(CONN *c, VALUE *v)
{
	if (c->sp <= 0)
		return E_STACK_OVERFLOW;
	*v = c->stk[--c->sp];
	return 0;
}

static int push_bit(CONN *c, int b)
{
	VALUE v;
	val_int(&v, T_BIT, b != 0);
	return push(c, &v);
}

static VALUE *slot(CONN *c, FRAME *f, int k)
{
	int i = f->fp - k;
	return f->fp < 0 || i < 0 || i >= c->sp ? NULL : &c->stk[i];
}

static int is_set(const VALUE *v)
{
	return !v->isnull && (vclass(v->type) == 2 ? v->u.f != 0 : v->u.i != 0);
}

/* ---- system tables: rows computed from the catalog, matched by column name ---- */

enum { SYS_NONE, SYS_TABLES, SYS_PROCS, SYS_SCHEMAS, SYS_COLUMNS };

static int sys_kind(TABLE *t)
{
	char up[256];
	int i;
	for (i = 0; t->name[i] && i < 255; i++)
		up[i] = (char)((t->name[i] >= 'a' && t->name[i] <= 'z') ? t->name[i] - 32 : t->name[i]);
	up[i] = 0;
	return strstr(up, "COLUMN") ? SYS_COLUMNS : strstr(up, "PROCEDURE") ? SYS_PROCS :
		strstr(up, "SCHEMA") ? SYS_SCHEMAS : strstr(up, "TABLE") ? SYS_TABLES : SYS_NONE;
}

static int is_any(const char *name, const char *list)
{
	char buf[64];
	while (*list)
	{
		size_t n = strcspn(list, "|");
		snprintf(buf, sizeof(buf), "%.*s", (int)n, list);
		if (ci_equal(name, buf))
			return 1;
		list += n + (list[n] == '|');
	}
	return 0;
}

static void sys_field(int kind, const char *col, SCHEMA *s, TABLE *t, PROC *p, int cno, VALUE *v)
{
	val_null(v, T_INT);
	if (is_any(col, "SchemaID"))
		val_int(v, T_INT, s->id);
	else if (is_any(col, "SchemaName") || (kind == SYS_SCHEMAS && is_any(col, "Name")))
		val_str(v, T_VARCHAR, s->name, (int)strlen(s->name));
	else if (t && is_any(col, "TableID"))
		val_int(v, T_INT, t->id);
	else if (t && (is_any(col, "TableName") || (kind == SYS_TABLES && is_any(col, "Name"))))
		val_str(v, T_VARCHAR, t->name, (int)strlen(t->name));
	else if (t && kind == SYS_TABLES && is_any(col, "ColumnCount"))
		val_int(v, T_INT, t->ncols);
	else if (t && kind == SYS_TABLES && is_any(col, "IndexCount"))
		val_int(v, T_INT, t->nidx);
	else if (t && kind == SYS_TABLES && is_any(col, "RowCount|Rows"))
		val_int(v, T_INT, t->virt ? 0 : t->idx[0].nrows);
	else if (t && kind == SYS_TABLES && is_any(col, "Flags"))
		val_int(v, T_INT, t->flags);
	else if (p && is_any(col, "ProcedureID"))
		val_int(v, T_INT, p->id);
	else if (p && is_any(col, "ProcedureName|Name"))
		val_str(v, T_VARCHAR, p->name, (int)strlen(p->name));
	else if (p && p->sqltext && is_any(col, "SQLText|Text|Definition"))
		val_str(v, T_VARCHAR, p->sqltext, (int)strlen(p->sqltext));
	else if (p && is_any(col, "CodeLength|Length"))
		val_int(v, T_INT, p->codelen);
	else if (kind == SYS_COLUMNS && t)
	{
		COLUMN *k = &t->cols[cno];
		if (is_any(col, "ColumnID"))
			val_int(v, T_INT, cno + 1);
		else if (is_any(col, "ColumnName|Name"))
			val_str(v, T_VARCHAR, k->name, (int)strlen(k->name));
		else if (is_any(col, "TypeID|DataTypeID"))
			val_int(v, T_INT, k->type);
		else if (is_any(col, "MaximumLength|MaxLength|Length"))
			val_int(v, T_INT, k->maxlen);
		else if (is_any(col, "IsNullable|Nullable"))
			val_int(v, T_BIT, k->flags & 1);
		else if (is_any(col, "IsIdentity|Identity"))
			val_int(v, T_BIT, (k->flags & 4) != 0);
	}
}

static INDEX *sort_index;

static int row_order(const void *a, const void *b)
{
	ROW *x = *(ROW **)a, *y = *(ROW **)b;
	VALUE key[16];
	for (int j = 0; j < sort_index->ncols; j++)
		key[j] = y->v[sort_index->col[j]];
	return key_compare(sort_index, x->v, key, sort_index->ncols);
}

static void sys_add(CONN *c, TABLE *t, int kind, SCHEMA *s, TABLE *e, PROC *p, int cno, ROW ***rows, int *n, int *cap)
{
	ROW *r = ar_alloc(sizeof(ROW) + t->ncols * sizeof(VALUE));
	r->deleted = 0;
	for (int j = 0; j < t->ncols; j++)
	{
		sys_field(kind, t->cols[j].name, s, e, p, cno, &r->v[j]);
		if (val_convert(&r->v[j], t->cols[j].type))
			val_null(&r->v[j], t->cols[j].type);
	}
	if (*n == *cap)
	{
		ROW **more = ar_alloc((*cap * 2 + 16) * sizeof(ROW *));
		memcpy(more, *rows, *n * sizeof(ROW *));
		*rows = more;
		*cap = *cap * 2 + 16;
	}
	(*rows)[(*n)++] = r;
	(void)c;
}

static int sys_rows(CONN *c, TABLE *t, INDEX *ix, ROW ***out)
{
	CATALOG *cat = cur_cat(c);
	int kind = sys_kind(t), n = 0, cap = 0;
	ROW **rows = NULL;
	for (int i = -1; cat && i < cat->nschema; i++)
	{
		SCHEMA *s = i < 0 ? sys_schema() : cat->schema[i];
		if (kind == SYS_SCHEMAS)
			sys_add(c, t, kind, s, NULL, NULL, 0, &rows, &n, &cap);
		for (int k = 0; (kind == SYS_TABLES || kind == SYS_COLUMNS) && k < s->ntab; k++)
			if (kind == SYS_TABLES)
				sys_add(c, t, kind, s, s->tab[k], NULL, 0, &rows, &n, &cap);
			else
				for (int j = 0; j < s->tab[k]->ncols; j++)
					sys_add(c, t, kind, s, s->tab[k], NULL, j, &rows, &n, &cap);
		for (int k = 0; kind == SYS_PROCS && k < s->nproc; k++)
			sys_add(c, t, kind, s, NULL, s->proc[k], 0, &rows, &n, &cap);
	}
	sort_index = ix;
	if (n > 1)
		qsort(rows, n, sizeof(ROW *), row_order);
	*out = rows;
	return n;
}

/* ---- table cursors ---- */

static CURSOR *cursor_at(CONN *c, FRAME *f, int k)
{
	VALUE *v = slot(c, f, k);
	return v && v->type == T_CURSOR && !v->isnull ? v->u.o : NULL;
}

static int lower_in(ROW **rows, int n, INDEX *ix, VALUE *key, int nkey, int upper)
{
	int lo = 0, hi = n;
	while (lo < hi)
	{
		int mid = (lo + hi) / 2, cmp = key_compare(ix, rows[mid]->v, key, nkey);
		if (cmp < 0 || (upper && cmp == 0))
			lo = mid + 1;
		else
			hi = mid;
	}
	return lo;
}

/* positions before the rows the search record selects: equal keys when exact, else from the
 * key onward (downward for a reverse cursor); the walk works on a copy of the index */
static int cursor_select(CONN *c, CURSOR *k, int exact)
{
	ROW **rows;
	int n, nkey = 0, lo, hi, rev = (k->flags & 4) != 0;
	VALUE key[16];
	if (k->t->virt)
		n = sys_rows(c, k->t, k->ix, &rows);
	else
		rows = k->ix->rows, n = k->ix->nrows;
	while (nkey < k->ix->ncols && k->sset[nkey])
	{
		key[nkey] = k->search[nkey];
		nkey++;
	}
	lo = 0;
	hi = n;
	if (nkey && (exact || !rev))
		lo = lower_in(rows, n, k->ix, key, nkey, 0);
	if (nkey && (exact || rev))
		hi = lower_in(rows, n, k->ix, key, nkey, 1);
	k->n = hi > lo ? hi - lo : 0;
	k->snap = ar_alloc((k->n + 1) * sizeof(ROW *));
	for (int i = 0; i < k->n; i++)
		k->snap[i] = rows[rev ? hi - 1 - i : lo + i];
	k->pos = 0;
	k->cur = NULL;
	k->state = 0;
	memset(k->sset, 0, k->ix->ncols + 1);
	return 0;
}

static int cursor_move(CONN *c, CURSOR *k)
{
	if (!k->snap)
		cursor_select(c, k, 0);
	while (k->pos < k->n)
	{
		ROW *r = k->snap[k->pos++];
		if (r->deleted)
			continue;
		k->cur = r;
		k->state = 1;
		memset(k->uset, 0, k->t->ncols + 1);
		return push_bit(c, 1);
	}
	k->cur = NULL;
	k->state = 2;
	return push_bit(c, 0);
}

static int utf8_count(const char *s, int len)
{
	int n = 0;
	for (int i = 0; i < len; i++)
		n += ((unsigned char)s[i] & 0xC0) != 0x80;
	return n;
}

/* a value stored into a column takes the column's type and must fit its length */
static int to_column(COLUMN *col, VALUE *v)
{
	int rc = val_convert(v, col->type);
	if (!rc && !v->isnull && col->maxlen > 0 && vclass(col->type) >= 3 && col->type != T_TEXT && col->type != T_IMAGE &&
		(vclass(col->type) == 3 ? utf8_count(v->u.p, v->len) : v->len) > col->maxlen)
		rc = E_FIELD_OVERFLOW;
	return rc;
}

static int cursor_set(CURSOR *k, int cls, int col, VALUE *v)
{
	int rc;
	if (col < 0 || col >= k->t->ncols)
		return E_INVALID_FIELD_ID;
	if ((rc = to_column(&k->t->cols[col], v)))
		return rc;
	switch (cls)
	{
	case 1:
		if (!k->cur)
			return E_CURSOR_STATE;
		k->upd[col] = *v;
		k->uset[col] = 1;
		return 0;
	case 2:
	case 3:
		k->ins[col] = *v;
		k->iset[col] = 1;
		return 0;
	case 4:
		for (int j = 0; j < k->ix->ncols; j++)
			if (k->ix->col[j] == col)
			{
				k->search[j] = *v;
				k->sset[j] = 1;
				return 0;
			}
		return E_INVALID_FIELD_ID;
	default:
		return E_INVALID_DATA_CLASS;
	}
}

static int cursor_insert(CONN *c, CURSOR *k)
{
	TABLE *t = k->t;
	VALUE *vals = ar_alloc(t->ncols * sizeof(VALUE));
	int rc;
	for (int j = 0; j < t->ncols; j++)
	{
		if (k->iset[j])
			vals[j] = k->ins[j];
		else
			val_null(&vals[j], t->cols[j].type);
		if (t->cols[j].flags & 4)
		{
			if (vals[j].isnull)
				val_int(&vals[j], t->cols[j].type, ++t->identity);
			else if (vals[j].u.i > t->identity)
				t->identity = vals[j].u.i;
			c->identity = vals[j].u.i;
		}
	}
	memset(k->iset, 0, t->ncols + 1);
	rc = tab_insert(t, vals, NULL);
	return rc;
}

static int cursor_update(CURSOR *k)
{
	VALUE *vals;
	if (!(k->flags & 2))
		return E_CURSOR_NOT_UPDATEABLE;
	if (!k->cur || k->cur->deleted)
		return E_CURSOR_STATE;
	vals = ar_alloc(k->t->ncols * sizeof(VALUE));
	for (int j = 0; j < k->t->ncols; j++)
		vals[j] = k->uset[j] ? k->upd[j] : k->cur->v[j];
	memset(k->uset, 0, k->t->ncols + 1);
	return tab_update(k->t, k->cur, vals);
}

static int cursor_open(CONN *c, FRAME *f, INS *ins)
{
	TABLE *t;
	CURSOR *k;
	VALUE *s, v;
	int ix;
	if (ins->len < 8)
		return E_INVALID_INSTRUCTION;
	t = cat_table(cur_cat(c), (uint16_t)le16(ins->data), (uint16_t)le16(ins->data + 2));
	ix = (uint16_t)le16(ins->data + 4);
	if (!t)
		return E_INVALID_TABLE_ID;
	if (ix >= t->nidx)
		return E_INVALID_INDEX_ID;
	if (!(s = slot(c, f, le16(ins->data + 6))))
		return E_BAD_CONTEXT;
	k = ar_alloc(sizeof(CURSOR));
	memset(k, 0, sizeof(*k));
	k->t = t;
	k->ix = &t->idx[ix];
	k->flags = ins->flags;
	k->search = ar_alloc(16 * sizeof(VALUE));
	k->ins = ar_alloc(t->ncols * sizeof(VALUE));
	k->upd = ar_alloc(t->ncols * sizeof(VALUE));
	k->sset = ar_alloc(17);
	k->iset = ar_alloc(t->ncols + 1);
	k->uset = ar_alloc(t->ncols + 1);
	memset(k->sset, 0, 17);
	memset(k->iset, 0, t->ncols + 1);
	memset(k->uset, 0, t->ncols + 1);
	val_null(&v, T_CURSOR);
	v.isnull = 0;
	v.u.o = k;
	*s = v;
	return 0;
}

/* ---- records: RecordSetHeader layouts and RecordSelect rows (RecordDataReader) ---- */

static int slot_size(int type)
{
	switch (type)
	{
	case T_INT: case T_BIT: case T_VARCHAR: case T_VARBINARY: case T_BINARY:
		return 4;
	case T_BIGINT: case T_DATETIME: case T_FLOAT: case T_NCHAR: case T_NBINARY: case T_TEXT: case T_IMAGE:
		return 8;
	default:
		return 0;
	}
}

static int storage_type(int type)
{
	return type == T_NCHAR ? T_VARCHAR : type == T_NBINARY || type == T_BINARY ? T_VARBINARY : type;
}

/* layout: 8, count, then per field type, flags, [length], [name], and a closing 0 */
static int read_layout(RD *r, int *types, int max)
{
	int n;
	rd_var(r);
	n = (int)rd_var(r);
	if (n < 0 || n > max)
		return -1;
	for (int i = 0; i < n && !r->err; i++)
	{
		int fl;
		types[i] = (int)rd_var(r);
		fl = (int)rd_var(r);
		if (fl & 5)
			rd_var(r);
		if (fl & 2)
			rd_str(r);
	}
	rd_var(r);
	return r->err ? -1 : n;
}

static int record_output(CONN *c, int n)
{
	VALUE *vals = ar_alloc((n + 1) * sizeof(VALUE));
	int bitmap = (n + 31) / 31 * 4, fixed = bitmap, total, room, rc;
	uint8_t *row;
	for (int i = 0; i < n; i++)
	{
		if ((rc = pop(c, &vals[i])))
			return rc;
		if (!vals[i].isnull && slot_size(c->rs.type[i]) && (rc = val_convert(&vals[i], storage_type(c->rs.type[i]))))
			return rc;
		if (!vals[i].isnull)
			fixed += slot_size(c->rs.type[i]);
	}
	if (c->rs.internal)
		return 0;
	/* var data goes after the slots; what does not fit the 14-bit length is cut */
	room = 16380 - fixed;
	total = fixed;
	for (int i = 0; i < n; i++)
		if (!vals[i].isnull && vclass(vals[i].type) >= 3)
		{
			if (vals[i].len > room)
				vals[i].len = room > 0 ? room : 0;
			room -= vals[i].len;
			total += vals[i].len;
		}
	row = ar_alloc(total);
	memset(row, 0, total);
	{
		int at = bitmap, data = fixed;
		for (int i = 0; i < n; i++)
		{
			VALUE *v = &vals[i];
			int sz = slot_size(c->rs.type[i]);
			if (v->isnull || !sz)
				continue;
			row[i / 31 * 4 + (i % 31 >> 3)] |= (uint8_t)(1 << (i % 31 & 7));
			if (vclass(v->type) >= 3)
			{
				int off = data - at;
				if (sz == 4)
				{
					row[at] = v->len & 255; row[at + 1] = (v->len >> 8) & 255;
					row[at + 2] = off & 255; row[at + 3] = (off >> 8) & 255;
				}
				else
					for (int b = 0; b < 4; b++)
					{
						row[at + b] = (uint8_t)(v->len >> (8 * b));
						row[at + 4 + b] = (uint8_t)(off >> (8 * b));
					}
				memcpy(row + data, v->u.p, v->len);
				data += v->len;
			}
			else if (vclass(v->type) == 2)
				memcpy(row + at, &v->u.f, 8);
			else
				for (int b = 0; b < sz; b++)
					row[at + b] = (uint8_t)(v->u.i >> (8 * b));
			at += sz;
		}
	}
	out_var(c, OP_RecordSelect, 0, row, total);
	c->rs.count++;
	return 0;
}

/* ---- spoolers ---- */

static SPOOLER *sort_spooler;

static int spool_order(const void *a, const void *b)
{
	VALUE *x = *(VALUE **)a, *y = *(VALUE **)b;
	for (int j = 0; j < sort_spooler->nord; j++)
	{
		int f = sort_spooler->ord[j] - 1, cmp = val_compare(&x[f], &y[f]);
		if (cmp)
			return sort_spooler->desc[j] ? -cmp : cmp;
	}
	/* the row number after the fields keeps equal keys in their order */
	return x[sort_spooler->nf].u.i < y[sort_spooler->nf].u.i ? -1 : 1;
}

static SPOOLER *spooler_at(CONN *c, FRAME *f, int k)
{
	VALUE *v = slot(c, f, k);
	return v && v->type == T_SPOOLER && !v->isnull ? v->u.o : NULL;
}

static int spooler_create(CONN *c, FRAME *f, INS *ins)
{
	RD r = { ins->data, ins->data + ins->len, 0 };
	SPOOLER *s = ar_alloc(sizeof(SPOOLER));
	int types[256], sidx;
	VALUE *sl, v;
	memset(s, 0, sizeof(*s));
	rd_var(&r);
	sidx = -(int)rd_var(&r);
	if ((s->nf = read_layout(&r, types, 256)) < 0)
		return E_RECORD_LAYOUT_MALFORMED;
	if (rd_var(&r) == 12)
	{
		s->nord = (int)rd_var(&r);
		if (s->nord > 16)
			return E_SPOOLER_SORT_LAYOUT;
		for (int j = 0; j < s->nord; j++)
		{
			s->desc[j] = (int)rd_var(&r) == 1;
			s->ord[j] = (int)rd_var(&r);
			if (s->ord[j] < 1 || s->ord[j] > s->nf)
				return E_SPOOLER_SORT_LAYOUT;
		}
	}
	if (r.err)
		return E_RECORD_LAYOUT_MALFORMED;
	if (!(sl = slot(c, f, sidx)))
		return E_BAD_CONTEXT;
	val_null(&v, T_SPOOLER);
	v.isnull = 0;
	v.u.o = s;
	*sl = v;
	return 0;
}

static int spooler_output(CONN *c, SPOOLER *s)
{
	VALUE *row = ar_alloc((s->nf + 1) * sizeof(VALUE));
	int rc;
	for (int i = 0; i < s->nf; i++)
		if ((rc = pop(c, &row[i])))
			return rc;
	val_int(&row[s->nf], T_INT, s->n);
	if (s->n == s->cap)
	{
		VALUE **more = ar_alloc((s->cap * 2 + 64) * sizeof(VALUE *));
		memcpy(more, s->rows, s->n * sizeof(VALUE *));
		s->rows = more;
		s->cap = s->cap * 2 + 64;
	}
	s->rows[s->n++] = row;
	return 0;
}

/* ---- built-in functions (PhysicalSchema/FunctionIdentifier.cs) ---- */

static int64_t date_part(const VALUE *v)
{
	static const struct { const char *names; int64_t ticks; } parts[] =
	{
		{ "year|yy|yyyy", 315569520000000LL }, { "quarter|qq|q", 78892380000000LL },
		{ "month|mm|m", 26297460000000LL }, { "week|wk|ww", 6048000000000LL },
		{ "day|dd|d|dayofyear|dy|y|weekday|dw", 864000000000LL }, { "hour|hh", 36000000000LL },
		{ "minute|mi|n", 600000000LL }, { "second|ss|s", 10000000LL }, { "millisecond|ms", 10000LL }
	};
	if (vclass(v->type) == 1)
		return v->u.i;
	if (vclass(v->type) == 3)
		for (size_t i = 0; i < sizeof(parts) / sizeof(parts[0]); i++)
			if (is_any(val_text(v), parts[i].names))
				return parts[i].ticks;
	return 0;
}

static int utf8_offset(const char *s, int len, int chars)
{
	int i = 0;
	while (i < len && chars > 0)
	{
		i++;
		while (i < len && ((unsigned char)s[i] & 0xC0) == 0x80)
			i++;
		chars--;
	}
	return i;
}

static int builtin(CONN *c, int fid, int argc, int rtype)
{
	VALUE a[16], res;
	int rc;
	if (argc > 16 || argc > c->sp)
		return E_INVALID_PARAMETER;
	for (int i = argc - 1; i >= 0; i--)
		pop(c, &a[i]);
	val_null(&res, T_INT);
	switch (fid)
	{
	case 1:
		val_int(&res, T_DATETIME, dt_now());
		break;
	case 2:
		if (c->identity)
			val_int(&res, T_INT, c->identity);
		break;
	case 3:
		val_int(&res, T_INT, c->rowcount);
		break;
	case 4:
		if (argc < 1)
			return E_PARAMETER_MISSING;
		if (!a[0].isnull)
			val_int(&res, T_INT, vclass(a[0].type) >= 3 ? a[0].len : a[0].type == T_INT || a[0].type == T_BIT ? 4 : 8);
		break;
	case 5:
	case 6:
	{
		int64_t part, x, y, r;
		if (argc < 3)
			return E_PARAMETER_MISSING;
		part = date_part(&a[0]);
		if (part <= 0)
			return E_INVALID_PARAMETER;
		if (fid == 5)
		{
			if ((rc = val_convert(&a[1], T_BIGINT)) || (rc = val_convert(&a[2], T_DATETIME)))
				return rc;
			val_null(&res, T_DATETIME);
			if (a[1].isnull || a[2].isnull)
				break;
			if (__builtin_mul_overflow(a[1].u.i, part, &x) || __builtin_add_overflow(a[2].u.i, x, &r))
				return E_INTEGER_OVERFLOW;
			val_int(&res, T_DATETIME, r);
		}
		else
		{
			if ((rc = val_convert(&a[1], T_DATETIME)) || (rc = val_convert(&a[2], T_DATETIME)))
				return rc;
			if (a[1].isnull || a[2].isnull)
				break;
			x = a[1].u.i / part;
			y = a[2].u.i / part;
			if (y - x > INT32_MAX || y - x < INT32_MIN)
				return E_INTEGER_OVERFLOW;
			val_int(&res, T_INT, y - x);
		}
		break;
	}
	case 7:
	{
		/* CONVERT(type, value [, style]): the type is the result type of the call, or that of the
		 * first argument (a typed null or a type id) */
		int target = rtype;
		if (argc < 2)
			return E_PARAMETER_MISSING;
		if (!target || !vclass(target))
			target = a[0].isnull || a[0].type != T_INT ? a[0].type : (int)a[0].u.i;
		res = a[1];
		if ((rc = val_convert(&res, target)))
			return rc;
		break;
	}
	case 8:
		if (argc < 1)
			return E_PARAMETER_MISSING;
		if (!a[0].isnull)
		{
			char *s = val_text(&a[0]);
			int n = (int)strlen(s);
			while (n > 0 && s[n - 1] == ' ')
				n--;
			val_int(&res, T_INT, utf8_count(s, n));
		}
		break;
	case 9:
	{
		int64_t start, count;
		char *s;
		int n, from, to;
		if (argc < 3)
			return E_PARAMETER_MISSING;
		val_null(&res, T_VARCHAR);
		if ((rc = val_convert(&a[1], T_BIGINT)) || (rc = val_convert(&a[2], T_BIGINT)))
			return rc;
		if (a[0].isnull || a[1].isnull || a[2].isnull)
			break;
		if (a[2].u.i < 0)
			return E_INVALID_PARAMETER;
		s = val_text(&a[0]);
		n = (int)strlen(s);
		start = a[1].u.i;
		count = a[2].u.i;
		if (start < 1)
			count += start - 1, start = 1;
		from = utf8_offset(s, n, (int)(start - 1 < n ? start - 1 : n));
		to = count > 0 ? from + utf8_offset(s + from, n - from, (int)(count < n ? count : n)) : from;
		val_str(&res, vclass(a[0].type) == 3 ? a[0].type : T_VARCHAR, s + from, to - from);
		break;
	}
	case 10:
		val_int(&res, T_INT, c->trancount);
		break;
	case 4097:
		for (int i = 0; i < argc; i++)
			if (!a[i].isnull)
			{
				res = a[i];
				break;
			}
		if (argc && res.isnull)
			res = a[0];
		if (rtype && vclass(rtype) && (rc = val_convert(&res, rtype)))
			return rc;
		break;
	default:
		return E_FUNCTION_UNDEFINED;
	}
	return push(c, &res);
}

/* ---- the interpreter ---- */

static int print_value(CONN *c, int op, VALUE *v)
{
	int type, n, max = v->isnull || vclass(v->type) < 3 ? 8 : v->len;
	uint8_t *buf = ar_alloc(max + 8);
	n = val_bare(v, buf, max, &type);
	out_var(c, op, type, buf, n);
	return 0;
}

static int pop_text(CONN *c, char **s)
{
	VALUE v;
	int rc = pop(c, &v);
	*s = rc || v.isnull ? NULL : val_text(&v);
	return rc ? rc : *s ? 0 : E_INVALID_PARAMETER;
}

static int catalog_op(CONN *c, INS *ins)
{
	char *dir = NULL, *name = NULL, *dll = NULL;
	int rc = 0;
	CATALOG *cat;
	switch (ins->op)
	{
	case OP_CatalogMount:
	case OP_CatalogOpen:
		if ((rc = pop_text(c, &dir)) || (rc = pop_text(c, &name)) || (ins->op == OP_CatalogMount && (rc = pop_text(c, &dll))))
			return rc;
		if (!(cat = cat_mount(dir, name, &rc)))
			return rc ? rc : E_CATALOG_NOT_FOUND;
		c->cat = last_catalog = cat;
		vdb_trace("catalog %s at %s (%s)", name, dir, dll ? dll : "open");
		return 0;
	case OP_CatalogUnMount:
		cat = cur_cat(c);
		if (ins->flags == 1)
		{
			if ((rc = pop_text(c, &dir)) || (rc = pop_text(c, &name)))
				return rc;
			if (!(cat = cat_mount(dir, name, &rc)))
				return rc ? rc : E_CATALOG_NOT_FOUND;
		}
		if (!cat)
			return E_CATALOG_NO_CURRENT;
		cat_unmount(cat);
		if (c->cat == cat)
			c->cat = NULL;
		if (last_catalog == cat)
			last_catalog = NULL;
		return 0;
	default:
		c->cat = NULL;
		return 0;
	}
}

static int transaction_op(CONN *c, INS *ins)
{
	CATALOG *cat = cur_cat(c);
	if (ins->op == OP_TransactionBegin)
	{
		/* changes before the transaction are written first, the rest waits for the commit */
		if (cat && !cat->trancount)
			cat_save(cat);
		c->trancount++;
		if (cat)
			cat->trancount++;
		return 0;
	}
	if (!c->trancount)
		return E_TRANSACTION_COMPLETED;
	if (ins->flags & 1)
	{
		c->trancount--;
		if (cat && cat->trancount > 0)
			cat->trancount--;
		return 0;
	}
	if (cat)
	{
		cat->trancount -= c->trancount;
		if (cat->trancount <= 0)
		{
			cat->trancount = 0;
			cat_reload(cat);
			out_single(c, OP_SchemaModified, 0, 0);
		}
	}
	c->trancount = 0;
	return 0;
}

static void dump_table(CONN *c, INS *ins)
{
	TABLE *t;
	INDEX *ix;
	ROW **rows;
	int n;
	if (ins->len < 6 || !(t = cat_table(cur_cat(c), (uint16_t)le16(ins->data), (uint16_t)le16(ins->data + 2))))
		return;
	ix = &t->idx[(uint16_t)le16(ins->data + 4) < t->nidx ? (uint16_t)le16(ins->data + 4) : 0];
	if (t->virt)
		n = sys_rows(c, t, ix, &rows);
	else
		rows = ix->rows, n = ix->nrows;
	for (int i = 0; i < n; i++)
	{
		WR w = { 0 };
		VALUE line;
		for (int j = 0; j < t->ncols; j++)
		{
			char *s = val_text(&rows[i]->v[j]);
			wr_text(&w, "%s%s", j ? " | " : "", s ? s : "NULL");
		}
		val_str(&line, T_VARCHAR, w.p ? (char *)w.p : "", (int)w.len);
		free(w.p);
		print_value(c, OP_Print, &line);
	}
}

static int exec_code(CONN *c, const uint8_t *code, int len, int argc, VALUE *ret);

static int execute_proc(CONN *c, INS *ins)
{
	CATALOG *cat = cur_cat(c);
	PROC *p;
	VALUE r;
	char *name = ar_strndup((const char *)ins->data, ins->len);
	int argc = ins->flags, base = c->sp - argc, rc;
	uint8_t *code;
	if (!cat)
		return E_CATALOG_NO_CURRENT;
	if (!(p = cat_proc(cat, name)))
		return E_PROCEDURE_NOT_FOUND;
	if (base < 0)
		return E_STACK_OVERFLOW;
	code = memcpy(ar_alloc(p->codelen), p->code, p->codelen);
	val_null(&r, T_INT);
	rc = exec_code(c, code, p->codelen, argc, &r);
	c->sp = base;
	if (!rc && ins->op == OP_ExecuteWithResult)
		rc = push(c, &r);
	return rc;
}

static int exec_code(CONN *c, const uint8_t *code, int len, int argc, VALUE *ret)
{
	FRAME f = { c->sp - argc, argc, -1, 0, 0 };
	INS ins;
	VALUE a, b, r, *s;
	CURSOR *k;
	SPOOLER *sp;
	CATALOG *cat;
	int at = 0, rc = 0;
	if (++c->depth > 64)
		return E_STACK_OVERFLOW;
	while (!rc && at < len)
	{
		if ((rc = decode(code, len, at, &ins)))
			break;
		if (vdb_instrace)
			vdb_trace("%04X %4d op %d flags %d index %d length %d", at, c->sp, ins.op, ins.flags, ins.index, ins.len);
		switch (ins.op)
		{
		case OP_Go: case OP_LockSelect: case OP_Dbcc: case OP_TraceControl: case OP_RecordBegin: case OP_RecordEnd:
			break;

		case OP_LoadNull:
			val_null(&a, ins.flags & 31);
			rc = push(c, &a);
			break;
		case OP_LoadInt32:
			if (ins.len < 4)
				rc = E_INVALID_INSTRUCTION;
			else
				val_int(&a, T_INT, le32(ins.data)), rc = push(c, &a);
			break;
		case OP_LoadInt64:
		case OP_LoadDateTime:
			if (ins.len < 8)
				rc = E_INVALID_INSTRUCTION;
			else
				val_int(&a, ins.op == OP_LoadInt64 ? T_BIGINT : T_DATETIME, le64(ins.data)), rc = push(c, &a);
			break;
		case OP_LoadFloat:
			if (ins.len < 8)
				rc = E_INVALID_INSTRUCTION;
			else
			{
				val_int(&a, T_FLOAT, 0);
				memcpy(&a.u.f, ins.data, 8);
				rc = push(c, &a);
			}
			break;
		case OP_LoadString:
		case OP_LoadBinary:
		case OP_LoadImage:
			val_str(&a, vclass(ins.flags & 31) >= 3 ? ins.flags & 31 : ins.op == OP_LoadString ? T_VARCHAR :
				ins.op == OP_LoadImage ? T_IMAGE : T_VARBINARY, (const char *)ins.data, ins.len);
			rc = push(c, &a);
			break;

		case OP_Pop:
			rc = pop(c, &a);
			break;
		case OP_Duplicate:
			rc = c->sp ? push(c, &c->stk[c->sp - 1]) : E_STACK_OVERFLOW;
			break;
		case OP_ConvertValue:
			rc = c->sp ? val_convert(&c->stk[c->sp - 1], ins.flags & 31) : E_STACK_OVERFLOW;
			break;
		case OP_BinaryOperation:
			if (!(rc = pop(c, &b)) && !(rc = pop(c, &a)) && !(rc = val_binary(ins.index, ins.flags, &a, &b, &r)))
				rc = push(c, &r);
			break;
		case OP_UnaryOperation:
			if (!(rc = pop(c, &a)) && !(rc = val_unary(ins.index, ins.flags, &a, &r)))
				rc = push(c, &r);
			break;
		case OP_Print:
		case OP_Warning:
			if (!(rc = pop(c, &a)))
				rc = print_value(c, ins.op, &a);
			break;
		case OP_Call:
			rc = builtin(c, ins.index, ins.flags, 0);
			break;
		case OP_CallVarg:
			rc = ins.len < 8 ? E_INVALID_INSTRUCTION : builtin(c, le32(ins.data), (uint16_t)le16(ins.data + 6), (uint16_t)le16(ins.data + 4));
			break;
		case OP_TransactionBegin:
		case OP_TransactionComplete:
			rc = transaction_op(c, &ins);
			break;
		case OP_OptionSet:
			if (!(rc = pop(c, &b)) && !(rc = pop(c, &a)))
				vdb_trace("option %s = %s", val_text(&a) ? val_text(&a) : "NULL", val_text(&b) ? val_text(&b) : "NULL");
			break;

		case OP_Jump:
		case OP_BranchIfFalse:
		case OP_BranchIfTrue:
		case OP_RowCountBranch:
		{
			int go = 1;
			if (ins.sindex == -1)
				rc = E_INVALID_INSTRUCTION;
			else if (ins.op == OP_RowCountBranch)
			{
				if (!c->haslimit)
					rc = E_ROWCOUNT_LIMIT_NOT_SET;
				go = c->rowlimit < c->rowcount;
			}
			else if (ins.op != OP_Jump && !(rc = pop(c, &a)))
				go = is_set(&a) == (ins.op == OP_BranchIfTrue);
			if (!rc && go)
			{
				ins.next = at + ins.sindex;
				if (ins.next < 0 || ins.next >= len)
					rc = E_INVALID_INSTRUCTION;
			}
			break;
		}

		case OP_VariableInit:
			val_null(&a, ins.flags & 31);
			if (!(rc = push(c, &a)))
				c->stk[c->sp - 1].decl = ins.flags & 31;
			break;
		case OP_VariableSet:
		case OP_AggregateAccumulate:
			if ((rc = pop(c, &a)))
				break;
			if (!(s = slot(c, &f, ins.sindex)))
			{
				rc = E_VARIABLE_EXPECTED;
				break;
			}
			if (ins.op == OP_AggregateAccumulate && (a.isnull ||
				(!s->isnull && (ins.flags == 1 ? val_compare(&a, s) >= 0 : val_compare(&a, s) <= 0))))
				break;
			if (!(rc = val_convert(&a, s->decl)))
			{
				a.decl = s->decl;
				*s = a;
			}
			break;
		case OP_VariableGet:
			rc = (s = slot(c, &f, ins.sindex)) ? push(c, s) : E_VARIABLE_EXPECTED;
			break;
		case OP_VariableWrite:
		case OP_VariableIncrement:
			if (!(s = slot(c, &f, ins.sindex)))
			{
				rc = E_VARIABLE_EXPECTED;
				break;
			}
			if (ins.op == OP_VariableWrite)
				val_int(&a, T_INT, ins.flags);
			else
			{
				val_int(&b, T_INT, 1);
				if (s->isnull)
					a = b;
				else if ((rc = val_binary(O_Add, s->type, s, &b, &a)))
					break;
			}
			if (!(rc = val_convert(&a, s->decl)))
			{
				a.decl = s->decl;
				*s = a;
			}
			break;

		case OP_ProcedureBegin:
			if (ins.len < 8)
			{
				rc = E_INVALID_INSTRUCTION;
				break;
			}
			f.nparams = le16(ins.data);
			f.nvars = le16(ins.data + 2);
			f.argc = c->sp - f.base;
			f.fp = c->sp + f.nvars - 1;
			break;
		case OP_ParameterLoad:
		{
			int j = f.nparams - 1 - ins.index;
			if (j >= 0 && j < f.argc)
				rc = push(c, &c->stk[f.base + j]);
			else if (ins.flags & 1)
				val_null(&a, T_UNDEF), rc = push(c, &a);
			else
				rc = E_PARAMETER_MISSING;
			break;
		}
		case OP_ProcedureEnter:
			val_null(&a, T_CURSOR);
			for (int i = 0; i < ins.index && !rc; i++)
				rc = push(c, &a);
			break;
		case OP_ProcedureLeave:
			if (ret && (s = slot(c, &f, 0)))
				val_arena(ret, s);
			c->sp = c->sp - ins.index < f.base ? f.base : c->sp - ins.index;
			break;
		case OP_ProcedureReturn:
			ins.next = len;
			break;

		case OP_CursorOpen:
			rc = cursor_open(c, &f, &ins);
			break;
		case OP_CursorSelect:
			rc = (k = cursor_at(c, &f, ins.sindex)) ? cursor_select(c, k, ins.flags & 1) : E_CURSOR_INVALID;
			break;
		case OP_CursorMove:
			rc = (k = cursor_at(c, &f, ins.sindex)) ? cursor_move(c, k) : E_CURSOR_INVALID;
			break;
		case OP_CursorGetField:
		{
			int col = (uint16_t)le16(ins.data) - 1;
			if (!(k = cursor_at(c, &f, ins.sindex)))
				rc = E_CURSOR_INVALID;
			else if (col < 0 || col >= k->t->ncols)
				rc = E_INVALID_FIELD_ID;
			else if (k->state == 3)
				val_null(&a, k->t->cols[col].type), rc = push(c, &a);
			else if (!k->cur)
				rc = E_CURSOR_STATE;
			else if (k->uset[col])
				rc = push(c, &k->upd[col]);
			else
				val_arena(&a, &k->cur->v[col]), rc = push(c, &a);
			break;
		}
		case OP_CursorSetField:
			if (!(k = cursor_at(c, &f, ins.sindex)))
				rc = E_CURSOR_INVALID;
			else if (!(rc = pop(c, &a)))
				rc = cursor_set(k, ins.flags, (uint16_t)le16(ins.data) - 1, &a);
			break;
		case OP_CursorInsert:
			rc = (k = cursor_at(c, &f, ins.sindex)) ? cursor_insert(c, k) : E_CURSOR_INVALID;
			break;
		case OP_CursorUpdate:
			rc = (k = cursor_at(c, &f, ins.sindex)) ? cursor_update(k) : E_CURSOR_INVALID;
			break;
		case OP_CursorDelete:
			if (!(k = cursor_at(c, &f, ins.sindex)))
				rc = E_CURSOR_INVALID;
			else if (!k->cur || k->t->virt)
				rc = k->t->virt ? E_TABLE_STATE_INVALID : E_CURSOR_STATE;
			else
				tab_delete(k->t, k->cur), k->cur = NULL;
			break;
		case OP_CursorClear:
			if ((k = cursor_at(c, &f, ins.sindex)))
				k->cur = NULL, k->state = 3;
			else
				rc = E_CURSOR_INVALID;
			break;
		case OP_CursorGetProperty:
			if (!(k = cursor_at(c, &f, ins.sindex)))
				rc = E_CURSOR_INVALID;
			else
				rc = push_bit(c, ins.flags == 2 ? k->state == 3 : k->state == 1 && k->cur && !k->cur->deleted);
			break;
		case OP_CursorClose:
		case OP_SpoolerClose:
			if ((s = slot(c, &f, ins.sindex)))
				val_null(s, T_CURSOR);
			break;

		case OP_RecordSetHeader:
		{
			RD rd = { ins.data, ins.data + ins.len, 0 };
			memset(&c->rs, 0, sizeof(c->rs));
			if ((c->rs.nfields = read_layout(&rd, c->rs.type, 256)) < 0)
			{
				rc = E_RECORD_LAYOUT_MALFORMED;
				break;
			}
			c->rs.open = 1;
			c->rs.internal = ins.flags & 1;
			if (!c->rs.internal)
				out_var(c, OP_RecordSetHeader, ins.flags, ins.data, ins.len);
			break;
		}
		case OP_RecordOutput:
			rc = c->rs.open ? record_output(c, c->rs.nfields) : E_RECORD_LAYOUT;
			break;
		case OP_RecordSetComplete:
			if (c->rs.open && !c->rs.internal)
				out_double(c, OP_RecordSetTrailer, 0, c->rs.count);
			c->rs.open = 0;
			break;
		case OP_OutputSetField:
			rc = pop(c, &a);
			break;

		case OP_RowCountReset:
			c->rowcount = 0;
			c->haslimit = 0;
			break;
		case OP_RowCountIncrement:
			c->rowcount++;
			break;
		case OP_RowCountComplete:
			vdb_trace("%d row(s)", c->rowcount);
			break;
		case OP_RowCountSetLimit:
			if (!(rc = pop(c, &a)) && !(rc = val_convert(&a, T_INT)))
			{
				c->haslimit = !a.isnull;
				c->rowlimit = (int)a.u.i;
			}
			break;

		case OP_ExecuteNoResult:
		case OP_ExecuteWithResult:
			rc = execute_proc(c, &ins);
			break;

		case OP_SchemaRead:
			if (!(cat = cur_cat(c)))
				rc = E_CATALOG_NO_CURRENT;
			else
				out_schema(c, cat_schema_text(cat));
			break;
		case OP_SchemaCreateTable:
		case OP_SchemaCreateProcedure:
		case OP_SchemaCreateSchema:
		case OP_SchemaDropTable:
			if (!(cat = cur_cat(c)))
				rc = E_CATALOG_NO_CURRENT;
			else if (!(rc = cat_ddl(cat, ins.op, ins.data, ins.len)))
				out_single(c, OP_SchemaModified, 0, 0);
			break;

		case OP_CatalogMount:
		case OP_CatalogOpen:
		case OP_CatalogUnMount:
		case OP_CatalogClose:
			rc = catalog_op(c, &ins);
			break;

		case OP_SpoolerCreate:
			rc = spooler_create(c, &f, &ins);
			break;
		case OP_SpoolerOutput:
			rc = (sp = spooler_at(c, &f, ins.sindex)) ? spooler_output(c, sp) : E_SPOOLER_STATE;
			break;
		case OP_SpoolerSort:
			if (!(sp = spooler_at(c, &f, ins.sindex)))
				rc = E_SPOOLER_STATE;
			else if (sp->n > 1)
			{
				sort_spooler = sp;
				qsort(sp->rows, sp->n, sizeof(VALUE *), spool_order);
			}
			break;
		case OP_SpoolerOpen:
			if ((sp = spooler_at(c, &f, ins.sindex)))
				sp->pos = 0, sp->cur = NULL;
			else
				rc = E_SPOOLER_STATE;
			break;
		case OP_SpoolerMove:
			if (!(sp = spooler_at(c, &f, ins.sindex)))
				rc = E_SPOOLER_STATE;
			else
			{
				sp->cur = sp->pos < sp->n ? sp->rows[sp->pos++] : NULL;
				rc = push_bit(c, sp->cur != NULL);
			}
			break;
		case OP_SpoolerGetField:
		{
			int fid = ins.len >= 4 ? le32(ins.data) : 0;
			if (!(sp = spooler_at(c, &f, ins.sindex)) || !sp->cur)
				rc = E_SPOOLER_STATE;
			else if (fid < 1 || fid > sp->nf)
				rc = E_INVALID_FIELD_ID;
			else
				rc = push(c, &sp->cur[fid - 1]);
			break;
		}

		case OP_DumpTable:
			dump_table(c, &ins);
			break;
		case OP_RaiseError:
			rc = ins.index ? ins.index : E_RAISERROR;
			break;
		case OP_RaiseErrorIfFalse:
		case OP_RaiseErrorIfTrue:
			if (!(rc = pop(c, &a)) && is_set(&a) == (ins.op == OP_RaiseErrorIfTrue))
				rc = ins.index ? ins.index : E_RAISERROR;
			break;

		default:
			rc = E_INVALID_INSTRUCTION;
		}
		if (rc)
			vdb_trace("status 0x%X at %04X (op %d)", rc, at, ins.op);
		at = ins.next;
	}
	c->depth--;
	return rc;
}

/* runs one command: the reply ends with StatementCompleted, or RaiseError with the status */
void vm_execute(CONN *c, const uint8_t *code, int len)
{
	VALUE ret;
	int rc, src = 0;
	CATALOG *cat;
	ar_reset();
	c->sp = 0;
	c->depth = 0;
	memset(&c->rs, 0, sizeof(c->rs));
	val_null(&ret, T_INT);
	rc = exec_code(c, code, len, 0, &ret);
	c->sp = 0;
	if ((cat = cur_cat(c)))
	{
		src = cat_save(cat);
		cat_end_command(cat);
	}
	rc = rc ? rc : src;
	if (rc)
		out_single(c, OP_RaiseError, 0, rc);
	else
		out_single(c, OP_StatementCompleted, 0, 0);
	ar_reset();
}
