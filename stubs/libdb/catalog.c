/*
 * catalog.c - stand-in for the native libdb.dll virtual machine of SQL2DB: the catalog.
 *
 * Schemas, tables (rows kept in key order per index) and stored procedures; the system schema
 * read from the master.sql resource built into the library; the schema text that
 * SQLCompiler.ParseSchema reads; the DDL payloads of SchemaDataWriter; and the catalog and table
 * files kept in the container through the block-device callbacks.
 */
#include "vdb.h"
#include <ctype.h>

extern const char vdb_master_sql[];

static SCHEMA *sys;
static CATALOG **cats;
static int ncats;

/* ---- rows and indexes ---- */

static int type_id(const char *name)
{
	static const struct { const char *name; int id; } map[] =
	{
		{ "INT", T_INT }, { "BIGINT", T_BIGINT }, { "VARCHAR", T_VARCHAR }, { "NVARCHAR", T_VARCHAR },
		{ "BINARY", T_BINARY }, { "VARBINARY", T_VARBINARY }, { "DATETIME", T_DATETIME },
		{ "DATETIME2", T_DATETIME }, { "FLOAT", T_FLOAT }, { "BIT", T_BIT }, { "TEXT", T_TEXT }, { "IMAGE", T_IMAGE }
	};
	for (size_t i = 0; i < sizeof(map) / sizeof(map[0]); i++)
		if (ci_equal(name, map[i].name))
			return map[i].id;
	return 0;
}

static const char *type_name(int type)
{
	switch (type)
	{
	case T_INT: return "INT";
	case T_BIGINT: return "BIGINT";
	case T_VARCHAR: return "VARCHAR";
	case T_BINARY: return "BINARY";
	case T_VARBINARY: return "VARBINARY";
	case T_DATETIME: return "DATETIME";
	case T_FLOAT: return "FLOAT";
	case T_BIT: return "BIT";
	case T_TEXT: return "TEXT";
	case T_IMAGE: return "IMAGE";
	default: return "INT";
	}
}

int key_compare(INDEX *ix, const VALUE *rowvals, const VALUE *key, int nkey)
{
	for (int j = 0; j < nkey && j < ix->ncols; j++)
	{
		int c = val_compare(&rowvals[ix->col[j]], &key[j]);
		if (c)
			return ix->desc[j] ? -c : c;
	}
	return 0;
}

/* first row whose key is >= key (or > key for upper) */
int idx_lower(INDEX *ix, const VALUE *key, int nkey, int upper)
{
	int lo = 0, hi = ix->nrows;
	while (lo < hi)
	{
		int mid = (lo + hi) / 2, c = key_compare(ix, ix->rows[mid]->v, key, nkey);
		if (c < 0 || (upper && c == 0))
			lo = mid + 1;
		else
			hi = mid;
	}
	return lo;
}

static void row_key(INDEX *ix, const VALUE *vals, VALUE *key)
{
	for (int j = 0; j < ix->ncols; j++)
		key[j] = vals[ix->col[j]];
}

static void idx_add(INDEX *ix, ROW *row)
{
	VALUE key[16];
	int pos;
	row_key(ix, row->v, key);
	pos = idx_lower(ix, key, ix->ncols, 1);
	if (ix->nrows == ix->cap)
	{
		ix->cap = ix->cap * 2 + 16;
		ix->rows = realloc(ix->rows, ix->cap * sizeof(ROW *));
	}
	memmove(ix->rows + pos + 1, ix->rows + pos, (ix->nrows - pos) * sizeof(ROW *));
	ix->rows[pos] = row;
	ix->nrows++;
}

static void idx_remove(INDEX *ix, ROW *row)
{
	VALUE key[16];
	int pos;
	row_key(ix, row->v, key);
	for (pos = idx_lower(ix, key, ix->ncols, 0); pos < ix->nrows && ix->rows[pos] != row; pos++)
		;
	if (pos < ix->nrows)
	{
		memmove(ix->rows + pos, ix->rows + pos + 1, (ix->nrows - pos - 1) * sizeof(ROW *));
		ix->nrows--;
	}
}

/* a row other than self with the same key in a unique index */
static int idx_conflict(INDEX *ix, const VALUE *vals, ROW *self)
{
	VALUE key[16];
	int pos;
	if (!ix->unique)
		return 0;
	row_key(ix, vals, key);
	for (pos = idx_lower(ix, key, ix->ncols, 0); pos < ix->nrows; pos++)
	{
		if (key_compare(ix, ix->rows[pos]->v, key, ix->ncols))
			return 0;
		if (ix->rows[pos] != self)
			return 1;
	}
	return 0;
}

static int check_nulls(TABLE *t, VALUE *vals)
{
	for (int j = 0; j < t->ncols; j++)
		if (vals[j].isnull && !(t->cols[j].flags & 1))
			return E_NULL_VALUE;
	return 0;
}

static ROW *row_new(int ncols)
{
	ROW *r = xmalloc(sizeof(ROW) + ncols * sizeof(VALUE));
	r->deleted = 0;
	r->nextfree = NULL;
	return r;
}

/* vals are in the column types already; the row gets its own copies */
int tab_insert(TABLE *t, VALUE *vals, ROW **out)
{
	int rc;
	ROW *row;
	if (t->virt)
		return E_TABLE_STATE_INVALID;
	if ((rc = check_nulls(t, vals)))
		return rc;
	for (int k = 0; k < t->nidx; k++)
		if (idx_conflict(&t->idx[k], vals, NULL))
			return E_UNIQUE_KEY_VIOLATION;
	row = row_new(t->ncols);
	for (int j = 0; j < t->ncols; j++)
		val_keep(&row->v[j], &vals[j]);
	for (int k = 0; k < t->nidx; k++)
		idx_add(&t->idx[k], row);
	t->dirty = 1;
	if (out)
		*out = row;
	return 0;
}

int tab_update(TABLE *t, ROW *row, VALUE *vals)
{
	int rc, moved[64] = { 0 };
	if (t->virt)
		return E_TABLE_STATE_INVALID;
	if ((rc = check_nulls(t, vals)))
		return rc;
	for (int k = 0; k < t->nidx && k < 64; k++)
	{
		for (int j = 0; j < t->idx[k].ncols; j++)
			moved[k] |= val_compare(&row->v[t->idx[k].col[j]], &vals[t->idx[k].col[j]]) != 0;
		if (moved[k] && idx_conflict(&t->idx[k], vals, row))
			return E_UNIQUE_KEY_VIOLATION;
	}
	for (int k = 0; k < t->nidx; k++)
		if (moved[k])
			idx_remove(&t->idx[k], row);
	for (int j = 0; j < t->ncols; j++)
	{
		VALUE v;
		val_keep(&v, &vals[j]);
		val_release(&row->v[j]);
		row->v[j] = v;
	}
	for (int k = 0; k < t->nidx; k++)
		if (moved[k])
			idx_add(&t->idx[k], row);
	t->dirty = 1;
	return 0;
}

/* the row stays readable for open cursors until the command ends */
void tab_delete(TABLE *t, ROW *row)
{
	if (row->deleted)
		return;
	for (int k = 0; k < t->nidx; k++)
		idx_remove(&t->idx[k], row);
	row->deleted = 1;
	row->nextfree = t->graveyard;
	t->graveyard = row;
	t->dirty = 1;
}

static void row_free(TABLE *t, ROW *row)
{
	for (int j = 0; j < t->ncols; j++)
		val_release(&row->v[j]);
	free(row);
}

static void tab_free(TABLE *t)
{
	if (!t)
		return;
	if (t->nidx)
		for (int i = 0; i < t->idx[0].nrows; i++)
			row_free(t, t->idx[0].rows[i]);
	while (t->graveyard)
	{
		ROW *r = t->graveyard;
		t->graveyard = r->nextfree;
		row_free(t, r);
	}
	for (int j = 0; j < t->ncols; j++)
		free(t->cols[j].name);
	for (int k = 0; k < t->nidx; k++)
	{
		free(t->idx[k].name);
		free(t->idx[k].rows);
	}
	free(t->cols);
	free(t->idx);
	free(t->name);
	free(t->image);
	free(t);
}

static TABLE *tab_new(const char *name)
{
	TABLE *t = calloc(1, sizeof(TABLE));
	t->name = xstrdup(name);
	t->id = -1;
	return t;
}

static COLUMN *tab_column(TABLE *t, const char *name, int type, int maxlen, int flags)
{
	COLUMN *c;
	t->cols = realloc(t->cols, (t->ncols + 1) * sizeof(COLUMN));
	c = &t->cols[t->ncols++];
	c->name = xstrdup(name);
	c->type = type;
	c->maxlen = maxlen;
	c->flags = flags;
	return c;
}

static INDEX *tab_index(TABLE *t, const char *name, int unique)
{
	INDEX *ix;
	t->idx = realloc(t->idx, (t->nidx + 1) * sizeof(INDEX));
	ix = &t->idx[t->nidx++];
	memset(ix, 0, sizeof(*ix));
	ix->name = xstrdup(name);
	ix->unique = unique;
	return ix;
}

static int tab_colno(TABLE *t, const char *name)
{
	for (int j = 0; j < t->ncols; j++)
		if (!strcmp(t->cols[j].name, name))
			return j;
	return -1;
}

/* every table keeps its rows in index 0; a table without a key gets an index of no columns */
static void tab_complete(TABLE *t)
{
	if (!t->nidx)
		tab_index(t, "(rows)", 0);
	for (int j = 0; j < t->ncols; j++)
		if (t->cols[j].flags & 4)
			t->flags |= 2;
}

/* ---- the system schema from master.sql ---- */

typedef struct LEX
{
	const char *p;
	char tok[256];
	int kind;           /* 'i' identifier, 'q' [quoted], 'n' number, 's' string, punctuation, 0 end */
} LEX;

static int lex(LEX *l)
{
	int n = 0;
	for (;;)
	{
		while (isspace((unsigned char)*l->p))
			l->p++;
		if (l->p[0] == '-' && l->p[1] == '-')
			while (*l->p && *l->p != '\n')
				l->p++;
		else if (l->p[0] == '/' && l->p[1] == '*')
		{
			const char *e = strstr(l->p + 2, "*/");
			l->p = e ? e + 2 : l->p + strlen(l->p);
		}
		else
			break;
	}
	l->tok[0] = 0;
	if (!*l->p)
		return l->kind = 0;
	if (*l->p == '[' || *l->p == '\'')
	{
		char close = *l->p == '[' ? ']' : '\'';
		l->kind = *l->p == '[' ? 'q' : 's';
		for (l->p++; *l->p && *l->p != close; l->p++)
			if (n < 255)
				l->tok[n++] = *l->p;
		if (*l->p)
			l->p++;
	}
	else if (isalnum((unsigned char)*l->p) || *l->p == '_' || *l->p == '@' || *l->p == '#')
	{
		l->kind = isdigit((unsigned char)*l->p) ? 'n' : 'i';
		while (isalnum((unsigned char)*l->p) || *l->p == '_' || *l->p == '@' || *l->p == '#' || *l->p == '$')
		{
			if (n < 255)
				l->tok[n++] = *l->p;
			l->p++;
		}
	}
	else
	{
		l->kind = *l->p;
		l->tok[n++] = *l->p++;
	}
	l->tok[n] = 0;
	return l->kind;
}

static int is_word(LEX *l, const char *w)
{
	return l->kind == 'i' && ci_equal(l->tok, w);
}

/* ( name [DESC|ASC], ... ) into an index */
static void parse_keycols(LEX *l, TABLE *t, INDEX *ix)
{
	if (l->kind != '(')
		return;
	lex(l);
	while (l->kind && l->kind != ')')
	{
		int col = l->kind == 'i' || l->kind == 'q' ? tab_colno(t, l->tok) : -1;
		lex(l);
		if (col >= 0 && ix && ix->ncols < 16)
		{
			ix->col[ix->ncols] = col;
			ix->desc[ix->ncols++] = is_word(l, "DESC");
		}
		if (is_word(l, "DESC") || is_word(l, "ASC"))
			lex(l);
	}
	lex(l);
}

static void parse_table(LEX *l, TABLE *t)
{
	lex(l);
	while (l->kind && l->kind != ')')
	{
		if (l->kind == ',')
		{
			lex(l);
			continue;
		}
		if (is_word(l, "CONSTRAINT"))
		{
			char name[256];
			INDEX *ix = NULL;
			lex(l);
			strcpy(name, l->tok);
			lex(l);
			if (is_word(l, "PRIMARY") || is_word(l, "UNIQUE"))
				ix = tab_index(t, name, is_word(l, "PRIMARY") ? 2 : 1);
			while (l->kind && l->kind != '(')
				lex(l);
			parse_keycols(l, t, ix);
			while (l->kind && l->kind != ',' && l->kind != ')')
				lex(l);
			continue;
		}
		{
			char name[256];
			int type, maxlen = 0, flags = 0, depth = 0;
			strcpy(name, l->tok);
			lex(l);
			type = type_id(l->tok);
			lex(l);
			if (l->kind == '(')
			{
				lex(l);
				maxlen = is_word(l, "MAX") ? 1024 : atoi(l->tok);
				while (l->kind && l->kind != ')')
					lex(l);
				lex(l);
			}
			while (l->kind && (depth || (l->kind != ',' && l->kind != ')')))
			{
				if (is_word(l, "IDENTITY"))
					flags |= 4;
				else if (is_word(l, "NOT"))
				{
					lex(l);
					flags &= ~1;
				}
				else if (is_word(l, "NULL"))
					flags |= 1;
				else if (is_word(l, "PRIMARY"))
				{
					char pk[300];
					INDEX *ix;
					snprintf(pk, sizeof(pk), "%s_InlinePK", t->name);
					ix = tab_index(t, pk, 2);
					ix->col[ix->ncols++] = t->ncols;
				}
				depth += l->kind == '(' ? 1 : l->kind == ')' ? -1 : 0;
				lex(l);
			}
			tab_column(t, name, type ? type : T_INT, maxlen, flags);
		}
	}
	/* the primary key comes first */
	for (int k = 0; k < t->nidx; k++)
		if (t->idx[k].unique == 2)
		{
			INDEX x = t->idx[k];
			memmove(t->idx + 1, t->idx, k * sizeof(INDEX));
			t->idx[0] = x;
			t->idx[0].unique = 1;
		}
	lex(l);
}

SCHEMA *sys_schema(void)
{
	LEX l;
	if (sys)
		return sys;
	sys = calloc(1, sizeof(SCHEMA));
	sys->name = xstrdup("SYSTEM");
	l.p = vdb_master_sql;
	lex(&l);
	while (l.kind)
	{
		if (!is_word(&l, "CREATE"))
		{
			lex(&l);
			continue;
		}
		lex(&l);
		if (is_word(&l, "SCHEMA"))
		{
			if (lex(&l) == 'n')
				lex(&l);
			if (!sys->ntab)
			{
				free(sys->name);
				sys->name = xstrdup(l.tok);
			}
			lex(&l);
		}
		else if (is_word(&l, "TABLE"))
		{
			TABLE *t;
			if (lex(&l) == 'n')
				lex(&l);
			t = tab_new(l.tok);
			while (lex(&l) == '.')
			{
				lex(&l);
				free(t->name);
				t->name = xstrdup(l.tok);
			}
			if (l.kind == '(')
				parse_table(&l, t);
			tab_complete(t);
			t->virt = 1;
			t->id = sys->ntab;
			t->schema = sys;
			sys->tab = realloc(sys->tab, (sys->ntab + 1) * sizeof(TABLE *));
			sys->tab[sys->ntab++] = t;
		}
	}
	return sys;
}

/* ---- lookups ---- */

TABLE *cat_table(CATALOG *cat, int schemaid, int tableid)
{
	SCHEMA *s = NULL;
	if (schemaid == 0)
		s = sys_schema();
	else
		for (int i = 0; cat && i < cat->nschema; i++)
			if (cat->schema[i]->id == schemaid)
				s = cat->schema[i];
	for (int i = 0; s && i < s->ntab; i++)
		if (s->tab[i]->id == tableid)
			return s->tab[i];
	return NULL;
}

PROC *cat_proc(CATALOG *cat, const char *name)
{
	for (int i = 0; i < cat->nschema; i++)
		for (int k = 0; k < cat->schema[i]->nproc; k++)
			if (!strcmp(cat->schema[i]->proc[k]->name, name))
				return cat->schema[i]->proc[k];
	return NULL;
}

/* a table or procedure name is taken once in the whole catalog */
static int name_taken(CATALOG *cat, const char *name, int *isproc)
{
	for (int i = -1; i < cat->nschema; i++)
	{
		SCHEMA *s = i < 0 ? sys_schema() : cat->schema[i];
		for (int k = 0; k < s->ntab; k++)
			if (!strcmp(s->tab[k]->name, name))
				return *isproc = 0, 1;
		for (int k = 0; k < s->nproc; k++)
			if (!strcmp(s->proc[k]->name, name))
				return *isproc = 1, 1;
	}
	return 0;
}

static SCHEMA *schema_add(CATALOG *cat, int id, const char *name)
{
	SCHEMA *s = calloc(1, sizeof(SCHEMA));
	s->id = id;
	s->name = xstrdup(name);
	cat->schema = realloc(cat->schema, (cat->nschema + 1) * sizeof(SCHEMA *));
	cat->schema[cat->nschema++] = s;
	return s;
}

static void schema_add_table(SCHEMA *s, TABLE *t)
{
	int id = 0;
	for (int k = 0; k < s->ntab; k++)
		if (s->tab[k]->id >= id)
			id = s->tab[k]->id + 1;
	if (t->id < 0)
		t->id = id;
	t->schema = s;
	s->tab = realloc(s->tab, (s->ntab + 1) * sizeof(TABLE *));
	s->tab[s->ntab++] = t;
}

static void schema_add_proc(SCHEMA *s, PROC *p)
{
	p->id = s->nproc;
	s->proc = realloc(s->proc, (s->nproc + 1) * sizeof(PROC *));
	s->proc[s->nproc++] = p;
}

static void proc_free(PROC *p)
{
	free(p->name);
	free(p->code);
	free(p->sqltext);
	free(p);
}

static void cat_clear(CATALOG *cat)
{
	for (int i = 0; i < cat->nschema; i++)
	{
		SCHEMA *s = cat->schema[i];
		for (int k = 0; k < s->ntab; k++)
			tab_free(s->tab[k]);
		for (int k = 0; k < s->nproc; k++)
			proc_free(s->proc[k]);
		free(s->tab);
		free(s->proc);
		free(s->name);
		free(s);
	}
	free(cat->schema);
	cat->schema = NULL;
	cat->nschema = 0;
	for (int i = 0; i < cat->ndropped; i++)
		free(cat->dropped[i]);
	free(cat->dropped);
	cat->dropped = NULL;
	cat->ndropped = 0;
}

/* ---- files: "<catalog>.catalog" and "<catalog>.<schema>.<table>.table" ---- */

static char *table_file(CATALOG *cat, SCHEMA *s, TABLE *t)
{
	char *p = xmalloc(strlen(cat->name) + 40);
	sprintf(p, "%s.%d.%d.table", cat->name, s->id, t->id);
	return p;
}

static void put_value(WR *w, const VALUE *v)
{
	wr_var(w, !v->isnull);
	if (v->isnull)
		return;
	if (vclass(v->type) == 1)
		wr_var(w, v->u.i);
	else if (vclass(v->type) == 2)
		wr_bytes(w, &v->u.f, 8);
	else
	{
		wr_var(w, v->len);
		wr_bytes(w, v->u.p, v->len);
	}
}

static void get_value(RD *r, VALUE *v, int type)
{
	val_null(v, type);
	if (!rd_var(r))
		return;
	v->isnull = 0;
	if (vclass(type) == 1)
		v->u.i = rd_var(r);
	else if (vclass(type) == 2)
	{
		if (r->end - r->p >= 8)
			memcpy(&v->u.f, r->p, 8), r->p += 8;
		else
			r->err = 1;
	}
	else
	{
		int n;
		const uint8_t *p = rd_buf(r, &n);
		v->len = n;
		v->u.p = xmalloc(n + 1);
		memcpy(v->u.p, p, n);
		v->u.p[n] = 0;
	}
}

static int table_load(CATALOG *cat, SCHEMA *s, TABLE *t)
{
	char *name = table_file(cat, s, t);
	uint8_t *data;
	size_t len;
	int rc = bd_load(cat->dir, name, &data, &len);
	free(name);
	if (rc || !data)
		return rc;
	{
		RD r = { data + 16, data + 16 + len, 0 };
		int ncols = (int)rd_var(&r), nrows = (int)rd_var(&r);
		t->identity = rd_var(&r);
		for (int i = 0; i < nrows && !r.err; i++)
		{
			ROW *row = row_new(t->ncols);
			for (int j = 0; j < t->ncols; j++)
			{
				if (j < ncols)
					get_value(&r, &row->v[j], t->cols[j].type);
				else
					val_null(&row->v[j], t->cols[j].type);
			}
			for (int k = 0; k < t->nidx; k++)
				idx_add(&t->idx[k], row);
		}
		if (r.err)
			rc = E_SCHEMA_MALFORMED;
	}
	t->image = data;
	t->imagelen = len;
	return rc;
}

static int table_store(CATALOG *cat, SCHEMA *s, TABLE *t)
{
	WR w = { 0 };
	char *name = table_file(cat, s, t);
	int rc;
	wr_var(&w, t->ncols);
	wr_var(&w, t->idx[0].nrows);
	wr_var(&w, t->identity);
	for (int i = 0; i < t->idx[0].nrows; i++)
		for (int j = 0; j < t->ncols; j++)
			put_value(&w, &t->idx[0].rows[i]->v[j]);
	rc = bd_store(cat->dir, name, &t->image, &t->imagelen, w.p ? w.p : (uint8_t *)"", w.len);
	free(w.p);
	free(name);
	if (!rc)
		t->dirty = 0;
	return rc;
}

static void put_table_def(WR *w, TABLE *t)
{
	wr_var(w, t->id);
	wr_str(w, t->name);
	wr_var(w, t->flags);
	wr_var(w, t->identity);
	wr_var(w, t->ncols);
	for (int j = 0; j < t->ncols; j++)
	{
		wr_str(w, t->cols[j].name);
		wr_var(w, t->cols[j].type);
		wr_var(w, t->cols[j].maxlen);
		wr_var(w, t->cols[j].flags);
	}
	wr_var(w, t->nidx);
	for (int k = 0; k < t->nidx; k++)
	{
		wr_str(w, t->idx[k].name);
		wr_var(w, t->idx[k].unique);
		wr_var(w, t->idx[k].ncols);
		for (int j = 0; j < t->idx[k].ncols; j++)
		{
			wr_var(w, t->idx[k].col[j]);
			wr_var(w, t->idx[k].desc[j]);
		}
	}
}

static TABLE *get_table_def(RD *r)
{
	TABLE *t;
	int id = (int)rd_var(r), n;
	t = tab_new(rd_str(r));
	t->id = id;
	t->flags = (int)rd_var(r);
	t->identity = rd_var(r);
	n = (int)rd_var(r);
	for (int j = 0; j < n && !r->err; j++)
	{
		char *name = rd_str(r);
		int type = (int)rd_var(r), maxlen = (int)rd_var(r);
		tab_column(t, name, type, maxlen, (int)rd_var(r));
	}
	n = (int)rd_var(r);
	for (int k = 0; k < n && !r->err; k++)
	{
		char *name = rd_str(r);
		INDEX *ix = tab_index(t, name, (int)rd_var(r));
		ix->ncols = (int)rd_var(r);
		for (int j = 0; j < ix->ncols && j < 16; j++)
		{
			ix->col[j] = (int)rd_var(r);
			ix->desc[j] = (int)rd_var(r);
			if (ix->col[j] < 0 || ix->col[j] >= t->ncols)
				r->err = 1;
		}
	}
	tab_complete(t);
	return t;
}

static char *catalog_file(CATALOG *cat)
{
	char *p = xmalloc(strlen(cat->name) + 10);
	sprintf(p, "%s.catalog", cat->name);
	return p;
}

static int cat_load(CATALOG *cat)
{
	char *name = catalog_file(cat);
	uint8_t *data;
	size_t len;
	int rc = bd_load(cat->dir, name, &data, &len);
	free(name);
	if (rc)
		return rc;
	free(cat->image);
	cat->image = data;
	cat->imagelen = len;
	if (!data)
	{
		/* a new catalog: the user schema is created with it */
		schema_add(cat, 1, "user");
		cat->dirty = 1;
		return 0;
	}
	{
		RD r = { data + 16, data + 16 + len, 0 };
		int ns;
		rd_var(&r);
		ns = (int)rd_var(&r);
		for (int i = 0; i < ns && !r.err; i++)
		{
			int id = (int)rd_var(&r), nt, np;
			SCHEMA *s = schema_add(cat, id, rd_str(&r));
			nt = (int)rd_var(&r);
			for (int k = 0; k < nt && !r.err; k++)
				schema_add_table(s, get_table_def(&r));
			np = (int)rd_var(&r);
			for (int k = 0; k < np && !r.err; k++)
			{
				PROC *p = calloc(1, sizeof(PROC));
				int n;
				const uint8_t *code;
				rd_var(&r);
				p->name = xstrdup(rd_str(&r));
				code = rd_buf(&r, &n);
				p->code = memcpy(xmalloc(n), code, n);
				p->codelen = n;
				if (rd_var(&r))
					p->sqltext = xstrdup(rd_str(&r));
				schema_add_proc(s, p);
			}
		}
		if (r.err)
			return E_SCHEMA_MALFORMED;
	}
	for (int i = 0; i < cat->nschema; i++)
		for (int k = 0; k < cat->schema[i]->ntab; k++)
			if ((rc = table_load(cat, cat->schema[i], cat->schema[i]->tab[k])))
				return rc;
	return 0;
}

int cat_save(CATALOG *cat)
{
	int rc = 0;
	if (!cat || cat->trancount)
		return 0;
	for (int i = 0; i < cat->nschema && !rc; i++)
		for (int k = 0; k < cat->schema[i]->ntab && !rc; k++)
			if (cat->schema[i]->tab[k]->dirty)
				rc = table_store(cat, cat->schema[i], cat->schema[i]->tab[k]);
	while (!rc && cat->ndropped)
	{
		uint8_t *image = NULL;
		size_t imagelen = 0;
		rc = bd_store(cat->dir, cat->dropped[cat->ndropped - 1], &image, &imagelen, (uint8_t *)"", 0);
		free(image);
		if (!rc)
			free(cat->dropped[--cat->ndropped]);
	}
	if (!rc && cat->dirty)
	{
		WR w = { 0 };
		char *name = catalog_file(cat);
		wr_var(&w, 1);
		wr_var(&w, cat->nschema);
		for (int i = 0; i < cat->nschema; i++)
		{
			SCHEMA *s = cat->schema[i];
			wr_var(&w, s->id);
			wr_str(&w, s->name);
			wr_var(&w, s->ntab);
			for (int k = 0; k < s->ntab; k++)
				put_table_def(&w, s->tab[k]);
			wr_var(&w, s->nproc);
			for (int k = 0; k < s->nproc; k++)
			{
				PROC *p = s->proc[k];
				wr_var(&w, p->id);
				wr_str(&w, p->name);
				wr_var(&w, p->codelen);
				wr_bytes(&w, p->code, p->codelen);
				wr_var(&w, p->sqltext != NULL);
				if (p->sqltext)
					wr_str(&w, p->sqltext);
			}
		}
		rc = bd_store(cat->dir, name, &cat->image, &cat->imagelen, w.p, w.len);
		free(w.p);
		free(name);
		if (!rc)
			cat->dirty = 0;
	}
	return rc;
}

/* discards what is in memory and reads the files again (a rollback) */
int cat_reload(CATALOG *cat)
{
	cat_clear(cat);
	cat->dirty = 0;
	return cat_load(cat);
}

CATALOG *cat_mount(const char *dir, const char *name, int *status)
{
	CATALOG *cat = NULL;
	*status = 0;
	for (int i = 0; i < ncats; i++)
		if (!strcmp(cats[i]->dir, dir) && !strcmp(cats[i]->name, name))
			cat = cats[i];
	if (cat && cat->mounted)
		return cat;
	if (!cat)
	{
		cat = calloc(1, sizeof(CATALOG));
		cat->dir = xstrdup(dir);
		cat->name = xstrdup(name);
		cats = realloc(cats, (ncats + 1) * sizeof(CATALOG *));
		cats[ncats++] = cat;
	}
	sys_schema();
	if ((*status = cat_reload(cat)) || (*status = cat_save(cat)))
		return NULL;
	cat->mounted = 1;
	return cat;
}

void cat_unmount(CATALOG *cat)
{
	char *prefix = xmalloc(strlen(cat->name) + 2);
	cat_save(cat);
	cat_clear(cat);
	sprintf(prefix, "%s.", cat->name);
	bd_close(cat->dir, prefix);
	free(prefix);
	free(cat->image);
	cat->image = NULL;
	cat->mounted = 0;
}

void cat_end_command(CATALOG *cat)
{
	for (int i = 0; cat && i < cat->nschema; i++)
		for (int k = 0; k < cat->schema[i]->ntab; k++)
		{
			TABLE *t = cat->schema[i]->tab[k];
			while (t->graveyard)
			{
				ROW *r = t->graveyard;
				t->graveyard = r->nextfree;
				row_free(t, r);
			}
		}
}

/* ---- schema text ---- */

static void text_table(WR *w, TABLE *t)
{
	wr_text(w, "CREATE TABLE %d [%s]\n(\n", t->id, t->name);
	for (int j = 0; j < t->ncols; j++)
	{
		COLUMN *c = &t->cols[j];
		wr_text(w, "   [%s] %s", c->name, type_name(c->type));
		if (c->maxlen > 0 && (vclass(c->type) == 3 || vclass(c->type) == 4) && c->type != T_TEXT && c->type != T_IMAGE)
			wr_text(w, " (%d)", c->maxlen);
		wr_text(w, "%s%s,\n", c->flags & 4 ? " IDENTITY" : "", c->flags & 1 ? " NULL" : " NOT NULL");
	}
	for (int k = 0; k < t->nidx; k++)
	{
		INDEX *ix = &t->idx[k];
		if (!ix->ncols)
			continue;
		wr_text(w, "   CONSTRAINT [%s] %s (", ix->name, k == 0 ? "PRIMARY KEY" : "UNIQUE");
		for (int j = 0; j < ix->ncols; j++)
			wr_text(w, "%s[%s]%s", j ? ", " : "", t->cols[ix->col[j]].name, ix->desc[j] ? " DESC" : "");
		wr_text(w, "),\n");
	}
	wr_text(w, ")\n");
}

static void text_schema(WR *w, SCHEMA *s)
{
	wr_text(w, "CREATE SCHEMA %d [%s]\n", s->id, s->name);
	for (int k = 0; k < s->ntab; k++)
		text_table(w, s->tab[k]);
	for (int k = 0; k < s->nproc; k++)
		wr_text(w, "VMSD0 PROCEDURE [%s]\n", s->proc[k]->name);
}

/* the system schema, then the user schemas; tables in id order, procedures as VMSD0 proxies */
char *cat_schema_text(CATALOG *cat)
{
	WR w = { 0 };
	char *text;
	text_schema(&w, sys_schema());
	for (int i = 0; i < cat->nschema; i++)
		text_schema(&w, cat->schema[i]);
	text = ar_strndup((char *)w.p, w.len);
	free(w.p);
	return text;
}

/* ---- DDL payloads (PhysicalSchema/SchemaDataWriter.cs) ---- */

enum { SX_Schema = 1, SX_Table = 2, SX_Procedure = 3, SX_Column = 4, SX_Index = 5, SX_IndexColumn = 6, SX_EndOfSchema = 7, SX_ObjectName = 9 };

typedef struct DDL
{
	char *schemaname;
	int ntab, nproc;
	TABLE *tab[64];
	PROC *proc[64];
	int replace[64];
} DDL;

static int ddl_parse(RD *r, DDL *d)
{
	TABLE *t = NULL;
	INDEX *ix = NULL;
	while (!r->err)
	{
		switch (rd_var(r))
		{
		case SX_Schema:
			break;
		case SX_EndOfSchema:
			return 0;
		case SX_ObjectName:
			d->schemaname = rd_str(r);
			break;
		case SX_Table:
			if (d->ntab == 64)
				return E_SCHEMA_MALFORMED;
			t = d->tab[d->ntab++] = tab_new(rd_str(r));
			t->flags = (int)rd_var(r);
			ix = NULL;
			break;
		case SX_Column:
		{
			char *name = rd_str(r);
			int type = (int)rd_var(r), flags = (int)rd_var(r), maxlen = flags & 64 ? (int)rd_var(r) : 0;
			if (!t || !vclass(type))
				return E_SCHEMA_MALFORMED;
			tab_column(t, name, type, maxlen, flags & 5);
			break;
		}
		case SX_Index:
			if (!t)
				return E_SCHEMA_MALFORMED;
			ix = tab_index(t, rd_str(r), 1);
			break;
		case SX_IndexColumn:
		{
			int col = (int)rd_var(r), flags = (int)rd_var(r);
			if (!ix || col < 0 || col >= t->ncols || ix->ncols == 16)
				return E_SCHEMA_MALFORMED;
			ix->col[ix->ncols] = col;
			ix->desc[ix->ncols++] = (flags & 2) != 0;
			break;
		}
		case SX_Procedure:
		{
			PROC *p;
			int n, fl;
			const uint8_t *code;
			if (d->nproc == 64)
				return E_SCHEMA_MALFORMED;
			p = d->proc[d->nproc] = calloc(1, sizeof(PROC));
			p->name = xstrdup(rd_str(r));
			code = rd_buf(r, &n);
			p->code = memcpy(xmalloc(n), code, n);
			p->codelen = n;
			fl = (int)rd_var(r);
			if (fl & 1)
				p->sqltext = xstrdup(rd_str(r));
			d->replace[d->nproc++] = (fl & 2) != 0;
			t = NULL;
			break;
		}
		default:
			return E_SCHEMA_MALFORMED;
		}
	}
	return E_SCHEMA_MALFORMED;
}

/* adds columns to an existing table; every row gets nulls in them */
static int ddl_alter(CATALOG *cat, TABLE *a)
{
	TABLE *t = NULL;
	int n, oldn;
	ROW **rows;
	for (int i = 0; i < cat->nschema && !t; i++)
		for (int k = 0; k < cat->schema[i]->ntab; k++)
			if (!strcmp(cat->schema[i]->tab[k]->name, a->name))
				t = cat->schema[i]->tab[k];
	if (!t)
		return E_INVALID_TABLE_ID;
	for (int j = 0; j < a->ncols; j++)
		if (tab_colno(t, a->cols[j].name) >= 0)
			return E_SCHEMA_EXISTS;
	oldn = t->ncols;
	cat_end_command(cat);
	for (int j = 0; j < a->ncols; j++)
		tab_column(t, a->cols[j].name, a->cols[j].type, a->cols[j].maxlen, a->cols[j].flags | 1);
	n = t->idx[0].nrows;
	rows = xmalloc((n + 1) * sizeof(ROW *));
	for (int i = 0; i < n; i++)
	{
		rows[i] = row_new(t->ncols);
		memcpy(rows[i]->v, t->idx[0].rows[i]->v, oldn * sizeof(VALUE));
		for (int j = oldn; j < t->ncols; j++)
			val_null(&rows[i]->v[j], t->cols[j].type);
		free(t->idx[0].rows[i]);
	}
	for (int k = 0; k < t->nidx; k++)
		t->idx[k].nrows = 0;
	for (int i = 0; i < n; i++)
		for (int k = 0; k < t->nidx; k++)
			idx_add(&t->idx[k], rows[i]);
	free(rows);
	t->flags |= a->flags & 2;
	t->dirty = cat->dirty = 1;
	return 0;
}

int cat_ddl(CATALOG *cat, int op, const uint8_t *data, int len)
{
	RD r = { data, data + len, 0 };
	DDL d;
	SCHEMA *target = NULL;
	int rc = 0, isproc, newid = 0;
	memset(&d, 0, sizeof(d));
	if (op == OP_SchemaDropTable)
	{
		TABLE *t;
		SCHEMA *s;
		if (len < 4)
			return E_INVALID_INSTRUCTION;
		t = cat_table(cat, (uint16_t)le16(data), (uint16_t)le16(data + 2));
		if (!t)
			return E_INVALID_TABLE_ID;
		if (t->virt)
			return E_TABLE_STATE_INVALID;
		s = t->schema;
		for (int k = 0; k < s->ntab; k++)
			if (s->tab[k] == t)
				memmove(s->tab + k, s->tab + k + 1, (--s->ntab - k) * sizeof(TABLE *));
		cat->dropped = realloc(cat->dropped, (cat->ndropped + 1) * sizeof(char *));
		cat->dropped[cat->ndropped++] = table_file(cat, s, t);
		tab_free(t);
		cat->dirty = 1;
		return 0;
	}
	rc = ddl_parse(&r, &d);
	for (int i = 0; !rc && i < cat->nschema && !target; i++)
		if (cat->schema[i]->id == 1)
			target = cat->schema[i];
	if (!rc && op == OP_SchemaCreateSchema)
	{
		newid = 1;
		if (!d.schemaname)
			rc = E_SCHEMA_MALFORMED;
		for (int i = 0; !rc && i < cat->nschema; i++)
		{
			if (!strcmp(cat->schema[i]->name, d.schemaname))
				rc = E_SCHEMA_EXISTS;
			if (cat->schema[i]->id >= newid)
				newid = cat->schema[i]->id + 1;
		}
		if (!rc && !strcmp(d.schemaname, sys_schema()->name))
			rc = E_SCHEMA_EXISTS;
	}
	if (!rc && op == OP_SchemaCreateTable && d.ntab == 1 && (d.tab[0]->flags & 256))
	{
		rc = ddl_alter(cat, d.tab[0]);
		tab_free(d.tab[0]);
		return rc;
	}
	/* names must be new, both against the catalog and within the payload */
	for (int i = 0; !rc && i < d.ntab; i++)
	{
		if (name_taken(cat, d.tab[i]->name, &isproc))
			rc = isproc ? E_PROCEDURE_EXISTS : E_TABLE_EXISTS;
		for (int k = 0; !rc && k < i; k++)
			if (!strcmp(d.tab[k]->name, d.tab[i]->name))
				rc = E_TABLE_EXISTS;
	}
	for (int i = 0; !rc && i < d.nproc; i++)
	{
		PROC *old = cat_proc(cat, d.proc[i]->name);
		if (name_taken(cat, d.proc[i]->name, &isproc) && (!isproc || !d.replace[i]))
			rc = isproc ? E_PROCEDURE_EXISTS : E_TABLE_EXISTS;
		else if (!old && d.replace[i])
			rc = E_PROCEDURE_NOT_FOUND;
	}
	if (!rc && !target && !newid)
		rc = E_SCHEMA_NOT_FOUND;
	if (rc)
	{
		for (int i = 0; i < d.ntab; i++)
			tab_free(d.tab[i]);
		for (int i = 0; i < d.nproc; i++)
			proc_free(d.proc[i]);
		return rc;
	}
	if (newid)
		target = schema_add(cat, newid, d.schemaname);
	for (int i = 0; i < d.ntab; i++)
	{
		tab_complete(d.tab[i]);
		schema_add_table(target, d.tab[i]);
		d.tab[i]->dirty = 1;
	}
	for (int i = 0; i < d.nproc; i++)
	{
		PROC *old = cat_proc(cat, d.proc[i]->name);
		if (old)
		{
			free(old->code);
			free(old->sqltext);
			old->code = d.proc[i]->code;
			old->codelen = d.proc[i]->codelen;
			old->sqltext = d.proc[i]->sqltext;
			free(d.proc[i]->name);
			free(d.proc[i]);
		}
		else
			schema_add_proc(target, d.proc[i]);
	}
	cat->dirty = 1;
	return 0;
}
