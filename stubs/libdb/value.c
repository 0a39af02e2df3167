/*
 * value.c - stand-in for the native libdb.dll virtual machine of SQL2DB: values and helpers.
 *
 * Conversions, operators and comparisons per data type (as the instruction flags name them), the
 * text forms of values, the var-integer streams of the schema, layout and spooler payloads, and the
 * command arena that holds every value a command computes.
 */
#include "vdb.h"
#include <stdarg.h>
#include <math.h>
#include <time.h>
#include <errno.h>
#include <ctype.h>
#include <limits.h>

/* ---- memory ---- */

typedef struct CHUNK
{
	struct CHUNK *next;
	size_t used, size;
	uint8_t data[];
} CHUNK;

static CHUNK *arena;

void *xmalloc(size_t n)
{
	void *p = malloc(n ? n : 1);
	if (!p)
	{
		fprintf(stderr, "libdb: out of memory\n");
		abort();
	}
	return p;
}

char *xstrdup(const char *s)
{
	size_t n = strlen(s) + 1;
	return memcpy(xmalloc(n), s, n);
}

void *ar_alloc(size_t n)
{
	void *p;
	n = (n + 15) & ~(size_t)15;
	if (!arena || arena->used + n > arena->size)
	{
		size_t size = n > 65536 ? n : 65536;
		CHUNK *c = xmalloc(sizeof(CHUNK) + size);
		c->used = 0;
		c->size = size;
		c->next = arena;
		arena = c;
	}
	p = arena->data + arena->used;
	arena->used += n;
	return p;
}

char *ar_strndup(const char *s, size_t n)
{
	char *p = ar_alloc(n + 1);
	memcpy(p, s, n);
	p[n] = 0;
	return p;
}

void ar_reset(void)
{
	while (arena && arena->next)
	{
		CHUNK *c = arena;
		arena = c->next;
		free(c);
	}
	if (arena)
		arena->used = 0;
}

/* ---- streams ---- */

int32_t le32(const uint8_t *p)
{
	return (int32_t)((uint32_t)p[0] | (uint32_t)p[1] << 8 | (uint32_t)p[2] << 16 | (uint32_t)p[3] << 24);
}

int16_t le16(const uint8_t *p)
{
	return (int16_t)(p[0] | p[1] << 8);
}

int64_t le64(const uint8_t *p)
{
	return (int64_t)((uint64_t)(uint32_t)le32(p) | (uint64_t)(uint32_t)le32(p + 4) << 32);
}

/* zig-zag var-integer, seven bits per byte, lowest first (Common.IntegerEncoding) */
int64_t rd_var(RD *r)
{
	uint64_t u = 0;
	int shift;
	for (shift = 0; shift < 70; shift += 7)
	{
		if (r->p >= r->end)
		{
			r->err = 1;
			return 0;
		}
		u |= (uint64_t)(*r->p & 0x7F) << shift;
		if (!(*r->p++ & 0x80))
			return (int64_t)(u >> 1) ^ -(int64_t)(u & 1);
	}
	r->err = 1;
	return 0;
}

const uint8_t *rd_buf(RD *r, int *len)
{
	int64_t n = rd_var(r);
	const uint8_t *p = r->p;
	if (r->err || n < 0 || n > r->end - r->p)
	{
		r->err = 1;
		*len = 0;
		return (const uint8_t *)"";
	}
	r->p += n;
	*len = (int)n;
	return p;
}

char *rd_str(RD *r)
{
	int n;
	const uint8_t *p = rd_buf(r, &n);
	return ar_strndup((const char *)p, n);
}

void wr_bytes(WR *w, const void *p, size_t n)
{
	if (w->len + n + 1 > w->cap)
	{
		w->cap = (w->len + n + 1) * 2 + 256;
		w->p = realloc(w->p, w->cap);
	}
	memcpy(w->p + w->len, p, n);
	w->len += n;
	w->p[w->len] = 0;
}

void wr_var(WR *w, int64_t v)
{
	uint8_t b[10];
	uint64_t u = ((uint64_t)v << 1) ^ (uint64_t)(v >> 63);
	int n = 0;
	while (u >= 0x80)
	{
		b[n++] = (uint8_t)(u | 0x80);
		u >>= 7;
	}
	b[n++] = (uint8_t)u;
	wr_bytes(w, b, n);
}

void wr_str(WR *w, const char *s)
{
	size_t n = strlen(s);
	wr_var(w, n);
	wr_bytes(w, s, n);
}

void wr_text(WR *w, const char *fmt, ...)
{
	char buf[1024];
	va_list ap;
	int n;
	va_start(ap, fmt);
	n = vsnprintf(buf, sizeof(buf), fmt, ap);
	va_end(ap);
	if (n >= (int)sizeof(buf))
		n = sizeof(buf) - 1;
	wr_bytes(w, buf, n);
}

int ci_equal(const char *a, const char *b)
{
	while (*a && tolower((unsigned char)*a) == tolower((unsigned char)*b))
		a++, b++;
	return !*a && !*b;
}

/* ---- date and time: DATETIME holds 100 ns ticks since 1601-01-01 ---- */

#define TICKS_1970 116444736000000000LL

static int64_t days_from_civil(int64_t y, int m, int d)
{
	int64_t era, yoe, doy, doe;
	y -= m <= 2;
	era = (y >= 0 ? y : y - 399) / 400;
	yoe = y - era * 400;
	doy = (153 * (m + (m > 2 ? -3 : 9)) + 2) / 5 + d - 1;
	doe = yoe * 365 + yoe / 4 - yoe / 100 + doy;
	return era * 146097 + doe - 719468;
}

static void civil_from_days(int64_t z, int *y, int *m, int *d)
{
	int64_t era, doe, yoe, doy, mp;
	z += 719468;
	era = (z >= 0 ? z : z - 146096) / 146097;
	doe = z - era * 146097;
	yoe = (doe - doe / 1460 + doe / 36524 - doe / 146096) / 365;
	doy = doe - (365 * yoe + yoe / 4 - yoe / 100);
	mp = (5 * doy + 2) / 153;
	*d = (int)(doy - (153 * mp + 2) / 5 + 1);
	*m = (int)(mp < 10 ? mp + 3 : mp - 9);
	*y = (int)(yoe + era * 400 + (*m <= 2));
}

int64_t dt_now(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_REALTIME, &ts);
	return (int64_t)ts.tv_sec * 10000000 + ts.tv_nsec / 100 + TICKS_1970;
}

static void dt_format(int64_t ticks, char *buf)
{
	int64_t t = ticks - TICKS_1970, days, rest;
	int y, m, d;
	days = t >= 0 ? t / 864000000000LL : -((-t + 863999999999LL) / 864000000000LL);
	rest = t - days * 864000000000LL;
	civil_from_days(days, &y, &m, &d);
	sprintf(buf, "%04d-%02d-%02d %02d:%02d:%02d.%03d", y, m, d, (int)(rest / 36000000000LL),
		(int)(rest / 600000000 % 60), (int)(rest / 10000000 % 60), (int)(rest / 10000 % 1000));
}

/* yyyy-mm-dd or yyyymmdd, then optionally [ T]hh:mm[:ss[.fff]] and Z */
int dt_parse(const char *s, int len, int64_t *ticks)
{
	char buf[64];
	int y = 0, mo = 0, d = 0, h = 0, mi = 0, n = 0;
	double sec = 0;
	const char *p;
	while (len > 0 && isspace((unsigned char)*s))
		s++, len--;
	while (len > 0 && isspace((unsigned char)s[len - 1]))
		len--;
	if (len <= 0 || len >= (int)sizeof(buf))
		return 0;
	memcpy(buf, s, len);
	buf[len] = 0;
	if (sscanf(buf, "%4d-%2d-%2d%n", &y, &mo, &d, &n) != 3 && sscanf(buf, "%4d%2d%2d%n", &y, &mo, &d, &n) != 3)
		return 0;
	p = buf + n;
	if (*p == ' ' || *p == 'T')
	{
		n = 0;
		if (sscanf(p + 1, "%2d:%2d%n", &h, &mi, &n) != 2)
			return 0;
		p += 1 + n;
		if (*p == ':')
		{
			char *e;
			sec = strtod(p + 1, &e);
			p = e;
		}
	}
	if (*p == 'Z')
		p++;
	if (*p || mo < 1 || mo > 12 || d < 1 || d > 31 || h > 23 || mi > 59 || sec < 0 || sec >= 60)
		return 0;
	*ticks = (days_from_civil(y, mo, d) * 86400 + h * 3600 + mi * 60) * 10000000LL + (int64_t)llround(sec * 1e7) + TICKS_1970;
	return 1;
}

/* ---- values ---- */

int vclass(int type)
{
	switch (type)
	{
	case T_INT: case T_BIGINT: case T_BIT: case T_DATETIME:
		return 1;
	case T_FLOAT:
		return 2;
	case T_VARCHAR: case T_TEXT: case T_NCHAR:
		return 3;
	case T_BINARY: case T_VARBINARY: case T_IMAGE: case T_NBINARY:
		return 4;
	default:
		return 0;
	}
}

void val_null(VALUE *v, int type)
{
	memset(v, 0, sizeof(*v));
	v->type = type;
	v->isnull = 1;
}

void val_int(VALUE *v, int type, int64_t i)
{
	memset(v, 0, sizeof(*v));
	v->type = type;
	v->u.i = i;
}

void val_str(VALUE *v, int type, const char *s, int len)
{
	memset(v, 0, sizeof(*v));
	v->type = type;
	v->len = len;
	v->u.p = ar_strndup(s, len);
}

static void val_float(VALUE *v, double f)
{
	memset(v, 0, sizeof(*v));
	v->type = T_FLOAT;
	v->u.f = f;
}

/* the text form of a value, in the arena; NULL for a null value */
char *val_text(const VALUE *v)
{
	char buf[64];
	if (v->isnull)
		return NULL;
	switch (v->type)
	{
	case T_DATETIME:
		dt_format(v->u.i, buf);
		break;
	case T_FLOAT:
		sprintf(buf, "%.15g", v->u.f);
		if (strtod(buf, NULL) != v->u.f)
			sprintf(buf, "%.17g", v->u.f);
		break;
	default:
		if (vclass(v->type) == 1)
			sprintf(buf, "%lld", (long long)v->u.i);
		else if (vclass(v->type) >= 3)
			return ar_strndup(v->u.p, v->len);
		else
			buf[0] = 0;
	}
	return ar_strndup(buf, strlen(buf));
}

static int parse_int(const char *s, int len, int64_t *out)
{
	char buf[40], *e;
	while (len > 0 && isspace((unsigned char)*s))
		s++, len--;
	while (len > 0 && isspace((unsigned char)s[len - 1]))
		len--;
	if (len <= 0 || len >= (int)sizeof(buf))
		return 0;
	memcpy(buf, s, len);
	buf[len] = 0;
	errno = 0;
	*out = strtoll(buf, &e, 10);
	return !*e && !errno;
}

static int range(int type, int64_t i)
{
	return type != T_INT || (i >= INT32_MIN && i <= INT32_MAX);
}

/* converts in place; a null value only takes the new type */
int val_convert(VALUE *v, int type)
{
	int from = vclass(v->type), to = vclass(type);
	if (type == v->type || type == T_UNDEF)
		return 0;
	if (!to)
		return type == T_NULL ? 0 : E_BAD_TYPE_ID;
	if (v->isnull || !from)
	{
		val_null(v, type);
		return 0;
	}
	if (to == 1)
	{
		int64_t i;
		if (from == 1)
			i = v->u.i;
		else if (from == 2)
		{
			if (!(v->u.f > -9.3e18 && v->u.f < 9.3e18))
				return E_INTEGER_OVERFLOW;
			i = (int64_t)v->u.f;
		}
		else if (from == 3 && type == T_DATETIME)
		{
			if (!dt_parse(v->u.p, v->len, &i))
				return E_INCOMPATIBLE_DATA_TYPE;
		}
		else if (from == 3 && type == T_BIT && (ci_equal(val_text(v), "true") || ci_equal(val_text(v), "false")))
			i = ci_equal(val_text(v), "true");
		else if (from == 3)
		{
			if (!parse_int(v->u.p, v->len, &i))
				return E_INCOMPATIBLE_DATA_TYPE;
		}
		else
			return E_INCOMPATIBLE_DATA_TYPE;
		if (type == T_BIT)
			i = i != 0;
		if (!range(type, i))
			return E_INTEGER_OVERFLOW;
		val_int(v, type, i);
		return 0;
	}
	if (to == 2)
	{
		double f;
		if (from == 1)
			f = (double)v->u.i;
		else if (from == 3)
		{
			char *t = val_text(v), *e;
			f = strtod(t, &e);
			while (isspace((unsigned char)*e))
				e++;
			if (e == t || *e)
				return E_INCOMPATIBLE_DATA_TYPE;
		}
		else
			return E_INCOMPATIBLE_DATA_TYPE;
		val_float(v, f);
		return 0;
	}
	if (from <= 2)
	{
		char *t = val_text(v);
		if (to == 4)
			return E_INCOMPATIBLE_DATA_TYPE;
		v->u.p = t;
		v->len = (int)strlen(t);
	}
	v->type = type;
	return 0;
}

static int is_true(const VALUE *v)
{
	if (v->isnull)
		return 0;
	if (vclass(v->type) == 2)
		return v->u.f != 0;
	if (vclass(v->type) == 1)
		return v->u.i != 0;
	return v->len > 0;
}

static int bytes_compare(const char *a, int al, const char *b, int bl)
{
	int c = memcmp(a, b, al < bl ? al : bl);
	return c ? (c < 0 ? -1 : 1) : (al < bl ? -1 : al > bl);
}

/* total order: nulls first, numbers by value, text and bytes by byte */
int val_compare(const VALUE *a, const VALUE *b)
{
	int ca = vclass(a->type), cb = vclass(b->type);
	if (a->isnull || b->isnull)
		return a->isnull && b->isnull ? 0 : a->isnull ? -1 : 1;
	if (ca == 1 && cb == 1)
		return a->u.i < b->u.i ? -1 : a->u.i > b->u.i;
	if (ca <= 2 && cb <= 2)
	{
		double x = ca == 2 ? a->u.f : (double)a->u.i, y = cb == 2 ? b->u.f : (double)b->u.i;
		return x < y ? -1 : x > y;
	}
	if (ca >= 3 && cb >= 3)
		return bytes_compare(a->u.p, a->len, b->u.p, b->len);
	{
		/* a number against text: the text is read as that number, else both as text */
		VALUE t = ca >= 3 ? *a : *b;
		if (!val_convert(&t, ca >= 3 ? b->type : a->type))
			return ca >= 3 ? val_compare(&t, b) : val_compare(a, &t);
		{
			char *x = val_text(a), *y = val_text(b);
			return bytes_compare(x, (int)strlen(x), y, (int)strlen(y));
		}
	}
}

static int utf8_step(const char *s, int len)
{
	int n = 1;
	while (n < len && ((unsigned char)s[n] & 0xC0) == 0x80)
		n++;
	return n;
}

/* LIKE with %, _ and [set] / [^set] */
static int like(const char *s, int sl, const char *p, int pl)
{
	while (pl > 0)
	{
		if (*p == '%')
		{
			while (pl > 0 && *p == '%')
				p++, pl--;
			if (!pl)
				return 1;
			for (;;)
			{
				if (like(s, sl, p, pl))
					return 1;
				if (!sl)
					return 0;
				{
					int n = utf8_step(s, sl);
					s += n, sl -= n;
				}
			}
		}
		if (!sl)
			return 0;
		if (*p == '[' && memchr(p, ']', pl))
		{
			const char *e = memchr(p + 1, ']', pl - 1);
			int neg = p[1] == '^', hit = 0;
			const char *q = p + 1 + neg;
			for (; q < e; q++)
			{
				if (q + 2 < e && q[1] == '-')
				{
					hit |= *s >= q[0] && *s <= q[2];
					q += 2;
				}
				else
					hit |= *s == *q;
			}
			if (hit == neg)
				return 0;
			pl -= (int)(e + 1 - p);
			p = e + 1;
			s++, sl--;
			continue;
		}
		if (*p == '_')
		{
			int n = utf8_step(s, sl);
			s += n, sl -= n;
			p++, pl--;
			continue;
		}
		if (*p != *s)
			return 0;
		p++, pl--, s++, sl--;
	}
	return !sl;
}

static int arith(int op, int type, int64_t a, int64_t b, int64_t *r)
{
	int over = 0;
	switch (op)
	{
	case O_Add: over = __builtin_add_overflow(a, b, r); break;
	case O_Sub: over = __builtin_sub_overflow(a, b, r); break;
	case O_Mul: over = __builtin_mul_overflow(a, b, r); break;
	case O_Div:
	case O_Mod:
		if (!b)
			return E_INTEGER_OVERFLOW;
		if (b == -1 && op == O_Mod)
			*r = 0;
		else if (b == -1)
			over = __builtin_sub_overflow((int64_t)0, a, r);
		else
			*r = op == O_Div ? a / b : a % b;
		break;
	case O_BitOr: *r = a | b; break;
	case O_BitAnd: *r = a & b; break;
	default:
		return E_NOT_IMPLEMENTED;
	}
	if (type == T_BIT && (op == O_BitOr || op == O_BitAnd))
		*r = *r != 0;
	return over || !range(type, *r) ? E_INTEGER_OVERFLOW : 0;
}

/* operands are brought to the operation's type first; a null operand gives null, except for OR */
int val_binary(int op, int type, VALUE *l, VALUE *r, VALUE *res)
{
	VALUE a = *l, b = *r;
	int rc, cls, cmp;
	if (op == O_Like)
		type = T_VARCHAR;
	if (type == T_UNDEF)
		type = a.isnull ? b.type : a.type;
	if ((rc = val_convert(&a, type)) || (rc = val_convert(&b, type)))
		return rc;
	cls = vclass(type);
	if (a.isnull || b.isnull)
	{
		if (op == O_Or && (is_true(&a) || is_true(&b)))
			val_int(res, T_BIT, 1);
		else
			val_null(res, (op >= O_Eq && op <= O_Or) || op == O_Like ? T_BIT : type);
		return 0;
	}
	switch (op)
	{
	case O_Eq: case O_Ne: case O_Lt: case O_Le: case O_Ge: case O_Gt:
		cmp = val_compare(&a, &b);
		val_int(res, T_BIT, op == O_Eq ? cmp == 0 : op == O_Ne ? cmp != 0 : op == O_Lt ? cmp < 0 :
			op == O_Le ? cmp <= 0 : op == O_Ge ? cmp >= 0 : cmp > 0);
		return 0;
	case O_And:
		val_int(res, T_BIT, is_true(&a) && is_true(&b));
		return 0;
	case O_Or:
		val_int(res, T_BIT, is_true(&a) || is_true(&b));
		return 0;
	case O_Like:
		val_int(res, T_BIT, like(a.u.p, a.len, b.u.p, b.len));
		return 0;
	}
	if (cls >= 3)
	{
		char *p;
		if (op != O_Add)
			return E_NOT_IMPLEMENTED;
		p = ar_alloc(a.len + b.len + 1);
		memcpy(p, a.u.p, a.len);
		memcpy(p + a.len, b.u.p, b.len);
		p[a.len + b.len] = 0;
		memset(res, 0, sizeof(*res));
		res->type = type;
		res->len = a.len + b.len;
		res->u.p = p;
		return 0;
	}
	if (cls == 2)
	{
		double x = a.u.f, y = b.u.f, z;
		switch (op)
		{
		case O_Add: z = x + y; break;
		case O_Sub: z = x - y; break;
		case O_Mul: z = x * y; break;
		case O_Div: if (y == 0) return E_INTEGER_OVERFLOW; z = x / y; break;
		case O_Mod: if (y == 0) return E_INTEGER_OVERFLOW; z = fmod(x, y); break;
		default: return E_NOT_IMPLEMENTED;
		}
		val_float(res, z);
		return 0;
	}
	if (cls == 1)
	{
		int64_t z;
		if ((rc = arith(op, type, a.u.i, b.u.i, &z)))
			return rc;
		val_int(res, type, z);
		return 0;
	}
	return E_NOT_IMPLEMENTED;
}

int val_unary(int op, int type, VALUE *a, VALUE *res)
{
	VALUE v = *a;
	int rc;
	switch (op)
	{
	case O_IsNull:
		val_int(res, T_BIT, a->isnull);
		return 0;
	case O_Identity:
		*res = *a;
		return 0;
	case O_Not:
		if (a->isnull)
			val_null(res, T_BIT);
		else
			val_int(res, T_BIT, !is_true(a));
		return 0;
	}
	if ((rc = val_convert(&v, type)))
		return rc;
	if (v.isnull)
	{
		*res = v;
		return 0;
	}
	if (op == O_Neg && vclass(v.type) == 2)
	{
		val_float(res, -v.u.f);
		return 0;
	}
	if (vclass(v.type) != 1 || (op != O_Neg && op != O_BitNot))
		return E_NOT_IMPLEMENTED;
	if (op == O_BitNot)
		val_int(res, v.type, v.type == T_BIT ? !v.u.i : ~v.u.i);
	else if (v.u.i == INT64_MIN || !range(v.type, -v.u.i))
		return E_INTEGER_OVERFLOW;
	else
		val_int(res, v.type, -v.u.i);
	return 0;
}

/* copies into malloc'd memory (rows and the catalog) */
void val_keep(VALUE *dst, const VALUE *src)
{
	*dst = *src;
	dst->decl = 0;
	if (!src->isnull && vclass(src->type) >= 3)
	{
		dst->u.p = xmalloc(src->len + 1);
		memcpy(dst->u.p, src->u.p, src->len);
		dst->u.p[src->len] = 0;
	}
}

void val_release(VALUE *v)
{
	if (!v->isnull && vclass(v->type) >= 3)
		free(v->u.p);
	val_null(v, v->type);
}

/* copies into the arena (the stack and variables) */
void val_arena(VALUE *dst, const VALUE *src)
{
	*dst = *src;
	dst->decl = 0;
	if (!src->isnull && vclass(src->type) >= 3)
		dst->u.p = ar_strndup(src->u.p, src->len);
}

/* the bare value bytes of Print and Warning; BIT goes out as INT, which the client reads */
int val_bare(const VALUE *v, uint8_t *buf, int max, int *type)
{
	int n = 0;
	*type = v->type == T_BIT ? T_INT : v->type;
	if (v->isnull)
		return 0;
	switch (vclass(v->type))
	{
	case 1:
		n = (v->type == T_INT || v->type == T_BIT) ? 4 : 8;
		for (int i = 0; i < n; i++)
			buf[i] = (uint8_t)(v->u.i >> (8 * i));
		break;
	case 2:
		n = 8;
		memcpy(buf, &v->u.f, 8);
		break;
	case 3:
	case 4:
		n = v->len < max ? v->len : max;
		memcpy(buf, v->u.p, n);
		break;
	}
	return n;
}
