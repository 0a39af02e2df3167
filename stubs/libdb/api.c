/*
 * api.c - stand-in for the native libdb.dll virtual machine of SQL2DB: the exported entry points.
 *
 * VdbOpen/VdbClose hand out connection handles; VdbWrite runs one command (a byte code image) and
 * keeps the reply, which VdbRead hands back in chunks until it reports 0 bytes. DbgSpoolerRead
 * drains the trace text, VdbSetTraceOption switches it on, BdCSharpSetCallback takes the managed
 * block-device callbacks through which every catalog and table file is read and written.
 * The version block below is what Tools.Build.LibraryVersionReader looks for in the file.
 */
#include "vdb.h"
#include <stdarg.h>
#include <pthread.h>

#define LE32(v) (unsigned char)((v) & 255), (unsigned char)(((v) >> 8) & 255), \
	(unsigned char)(((v) >> 16) & 255), (unsigned char)(((v) >> 24) & 255)

#ifdef _WIN32
#define VDB_PLATFORM 1
#define BDCALL __stdcall
#else
#define VDB_PLATFORM 2
#define BDCALL
#endif

/* magic {5427DD0F-152F-4419-BC89-BCE2A9E12BD1} in Guid.ToByteArray order, version 1.5.5135.39,
 * platform and bitness, then padding up to the 48 bytes the reader records */
VDB_API const unsigned char VdbLibraryVersionBlock[64] =
{
	0x0F, 0xDD, 0x27, 0x54, 0x2F, 0x15, 0x19, 0x44, 0xBC, 0x89, 0xBC, 0xE2, 0xA9, 0xE1, 0x2B, 0xD1,
	LE32(1), LE32(5), LE32(5135), LE32(39), LE32(VDB_PLATFORM), LE32((int)(sizeof(void *) * 8))
};

typedef int (BDCALL *BD_SETUP)(int action, const char *filename, int characteristic, int *handle, int64_t *filesize);
typedef int (BDCALL *BD_IO)(int action, int handle, int64_t lba, void *buffer, int length);

enum { BD_STATUS = 0, BD_OPEN = 1, BD_CLOSE = 2, BD_READ = 3, BD_WRITE = 4, BD_FLUSH = 5 };

static BD_SETUP bd_setup;
static BD_IO bd_io;
static pthread_mutex_t vdb_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_mutex_t log_lock = PTHREAD_MUTEX_INITIALIZER;
static char *log_text;
static size_t log_len, log_cap;
static int log_enabled;
int vdb_instrace;

/* ---- reply encoding ---- */

static void out_bytes(CONN *c, const void *p, size_t n)
{
	if (c->outlen + n > c->outcap)
	{
		c->outcap = (c->outlen + n) * 2 + 4096;
		c->out = realloc(c->out, c->outcap);
	}
	memcpy(c->out + c->outlen, p, n);
	c->outlen += n;
}

static void out_word(CONN *c, int cls, int op, int flags, int length)
{
	uint32_t w = ((uint32_t)cls << 30) | ((uint32_t)(op & 0x3FF) << 20) | ((uint32_t)(flags & 63) << 14) | (uint32_t)(length & 0x3FFF);
	uint8_t b[4] = { LE32(w) };
	out_bytes(c, b, 4);
}

void out_single(CONN *c, int op, int flags, int index)
{
	out_word(c, 0, op, flags, index);
}

void out_double(CONN *c, int op, int flags, int32_t value)
{
	uint8_t b[4] = { LE32((uint32_t)value) };
	out_word(c, 1, op, flags, 0);
	out_bytes(c, b, 4);
}

/* payload after the word, padded to 4 with 0xBB; the 14-bit length limits it to 16383 bytes */
void out_var(CONN *c, int op, int flags, const void *data, int len)
{
	static const uint8_t pad[4] = { 0xBB, 0xBB, 0xBB, 0xBB };
	if (len > 16380)
		len = 16380;
	out_word(c, 3, op, flags, len);
	out_bytes(c, data, len);
	out_bytes(c, pad, (4 - (len & 3)) & 3);
}

/* SchemaData, then the text padded with blanks to a whole word and ended by one word of 0x03 */
void out_schema(CONN *c, const char *text)
{
	static const uint8_t end[4] = { 3, 3, 3, 3 };
	size_t n = strlen(text);
	out_single(c, OP_SchemaData, 0, 0);
	out_bytes(c, text, n);
	out_bytes(c, "    ", (4 - (n & 3)) & 3);
	out_bytes(c, end, 4);
}

/* ---- trace spooler ---- */

void vdb_trace(const char *fmt, ...)
{
	char line[512];
	va_list ap;
	int n;
	if (!log_enabled)
		return;
	va_start(ap, fmt);
	n = vsnprintf(line, sizeof(line) - 1, fmt, ap);
	va_end(ap);
	if (n < 0)
		return;
	if (n > (int)sizeof(line) - 2)
		n = sizeof(line) - 2;
	line[n++] = '\n';
	pthread_mutex_lock(&log_lock);
	if (log_len + n <= 1 << 20)
	{
		if (log_len + n > log_cap)
		{
			log_cap = (log_len + n) * 2;
			log_text = realloc(log_text, log_cap);
		}
		memcpy(log_text + log_len, line, n);
		log_len += n;
	}
	pthread_mutex_unlock(&log_lock);
}

VDB_API int DbgSpoolerRead(uint8_t *buffer, int buflen)
{
	int n;
	pthread_mutex_lock(&log_lock);
	n = (int)(log_len < (size_t)buflen ? log_len : (size_t)buflen);
	memcpy(buffer, log_text, n);
	memmove(log_text, log_text + n, log_len - n);
	log_len -= n;
	pthread_mutex_unlock(&log_lock);
	return n;
}

VDB_API int VdbSetTraceOption(const char *name, int arg)
{
	if (!strcmp(name, "instrace"))
		vdb_instrace = arg;
	else if (strcmp(name, "verbose") && strcmp(name, "log-summary") && strcmp(name, "locks") &&
		strcmp(name, "transaction") && strcmp(name, "library-log"))
		return E_INVALID_PARAMETER;
	if (arg)
		log_enabled = 1;
	vdb_trace("VdbSetTraceOption %s %d", name, arg);
	return 0;
}

VDB_API void VdbMemoryZero(void *buffer, int len)
{
	memset(buffer, 0, len);
}

VDB_API int BdCSharpSetCallback(void *setup, void *io)
{
	bd_setup = (BD_SETUP)setup;
	bd_io = (BD_IO)io;
	return 0;
}

/* ---- connection handles ---- */

VDB_API int VdbOpen(void **u)
{
	CONN *c = calloc(1, sizeof(CONN));
	if (!c)
		return E_INSUFFICIENT_RESOURCES;
	*u = c;
	vdb_trace("VdbOpen %p", (void *)c);
	return 0;
}

VDB_API int VdbClose(void *u)
{
	CONN *c = u;
	if (!c)
		return E_INVALID_PARAMETER;
	pthread_mutex_lock(&vdb_lock);
	/* a transaction left open on a closed handle is rolled back */
	if (c->trancount && c->cat)
	{
		c->cat->trancount -= c->trancount;
		if (c->cat->trancount <= 0)
		{
			c->cat->trancount = 0;
			cat_reload(c->cat);
		}
	}
	pthread_mutex_unlock(&vdb_lock);
	vdb_trace("VdbClose %p", u);
	free(c->stk);
	free(c->out);
	free(c);
	return 0;
}

VDB_API int VdbWrite(void *u, const uint8_t *buffer, int length)
{
	CONN *c = u;
	if (!c || length < 0)
		return E_INVALID_PARAMETER;
	pthread_mutex_lock(&vdb_lock);
	c->outlen = c->outpos = 0;
	vm_execute(c, buffer, length);
	pthread_mutex_unlock(&vdb_lock);
	return 0;
}

VDB_API int VdbRead(void *u, uint8_t *buffer, int buflen, int *outlen)
{
	CONN *c = u;
	size_t n;
	if (!c || buflen < 0)
		return E_INVALID_PARAMETER;
	n = c->outlen - c->outpos;
	if (n > (size_t)buflen)
		n = buflen;
	memcpy(buffer, c->out + c->outpos, n);
	c->outpos += n;
	*outlen = (int)n;
	return 0;
}

/* ---- block-device files ----
 * A file is "<directory>/<name>": the directory is what CatalogMount got (the container key
 * "cs:..." or a plain directory). Offsets are byte offsets. Each file starts with a 16-byte
 * header ("VDB1", payload length) followed by the payload. A file stays open while its catalog is
 * mounted; a container's files go through the callbacks, a plain directory's are plain files.
 */

typedef struct BDFILE
{
	char *path;
	int handle;
	FILE *f;
} BDFILE;

static BDFILE *bdfiles;
static int nbdfiles;

static int bd_cb(const char *path)
{
	return bd_setup && !strncmp(path, "cs:", 3);
}

static int bd_reopen(BDFILE *b, int create)
{
	int64_t size = 0;
	if (bd_cb(b->path))
		return bd_setup(BD_OPEN, b->path, 0, &b->handle, &size) ? E_DEVICE_NOT_FOUND : 0;
	b->f = fopen(b->path, "r+b");
	if (!b->f && create)
		b->f = fopen(b->path, "w+b");
	return b->f ? 0 : E_DEVICE_NOT_FOUND;
}

/* the open file of a path; a file that does not exist is only created for writing */
static BDFILE *bd_file(const char *dir, const char *name, int create, int *rc)
{
	char *path = xmalloc(strlen(dir) + strlen(name) + 2);
	BDFILE b = { path, 0, NULL };
	sprintf(path, "%s/%s", dir, name);
	for (int i = 0; i < nbdfiles; i++)
		if (!strcmp(bdfiles[i].path, path))
		{
			free(path);
			*rc = 0;
			return &bdfiles[i];
		}
	if ((*rc = bd_reopen(&b, create)))
	{
		free(path);
		return NULL;
	}
	bdfiles = realloc(bdfiles, (nbdfiles + 1) * sizeof(BDFILE));
	bdfiles[nbdfiles] = b;
	return &bdfiles[nbdfiles++];
}

static int bd_size(BDFILE *b, int64_t *size)
{
	*size = 0;
	if (bd_cb(b->path))
		return bd_setup(BD_STATUS, b->path, 0, &b->handle, size) &&
			(bd_reopen(b, 1) || bd_setup(BD_STATUS, b->path, 0, &b->handle, size)) ? E_OS_ERROR : 0;
	fseek(b->f, 0, SEEK_END);
	*size = ftell(b->f);
	return 0;
}

/* a handle left over from a container that was closed meanwhile is opened again once */
static int bd_rw(BDFILE *b, int action, int64_t off, void *buf, int len)
{
	if (bd_cb(b->path))
	{
		if (!bd_io(action, b->handle, off, buf, len))
			return 0;
		if (bd_reopen(b, 1) || bd_io(action, b->handle, off, buf, len))
			return E_OS_ERROR;
		return 0;
	}
	if (fseek(b->f, off, SEEK_SET))
		return E_OS_ERROR;
	if (action == BD_READ)
		return fread(buf, 1, len, b->f) == (size_t)len ? 0 : E_OS_ERROR;
	return fwrite(buf, 1, len, b->f) == (size_t)len && !fflush(b->f) ? 0 : E_OS_ERROR;
}

/* closes the files "<directory>/<prefix>..." (those of one catalog when it is unmounted) */
void bd_close(const char *dir, const char *prefix)
{
	size_t n = strlen(dir);
	for (int i = 0; i < nbdfiles; i++)
	{
		BDFILE *b = &bdfiles[i];
		int64_t size = 0;
		if (strncmp(b->path, dir, n) || b->path[n] != '/' || strncmp(b->path + n + 1, prefix, strlen(prefix)))
			continue;
		if (bd_cb(b->path))
			bd_setup(BD_CLOSE, b->path, 0, &b->handle, &size);
		else
			fclose(b->f);
		free(b->path);
		bdfiles[i--] = bdfiles[--nbdfiles];
	}
}

/* reads a file: *data gets header and payload, *len the payload length; a missing or empty file
 * gives *data == NULL */
int bd_load(const char *dir, const char *name, uint8_t **data, size_t *len)
{
	int rc;
	int64_t size = 0;
	uint8_t hdr[16];
	BDFILE *b = bd_file(dir, name, bd_cb(dir), &rc);
	*data = NULL;
	*len = 0;
	if (!b)
		return bd_cb(dir) ? rc : 0;
	rc = bd_size(b, &size);
	if (!rc && size >= 16)
	{
		rc = bd_rw(b, BD_READ, 0, hdr, 16);
		if (!rc && !memcmp(hdr, "VDB1", 4) && (uint32_t)le32(hdr + 4) <= size - 16)
		{
			*len = (uint32_t)le32(hdr + 4);
			*data = xmalloc(*len + 16);
			memcpy(*data, hdr, 16);
			rc = *len ? bd_rw(b, BD_READ, 16, *data + 16, (int)*len) : 0;
		}
	}
	vdb_trace("load %s/%s: %d bytes, status %d", dir, name, (int)*len, rc);
	return rc;
}

/* writes header and payload, only the bytes that differ from the last image */
int bd_store(const char *dir, const char *name, uint8_t **image, size_t *imagelen, const uint8_t *data, size_t len)
{
	uint8_t *img = xmalloc(len + 16);
	size_t n = len + 16, first = 0, last, oldn = *image ? *imagelen + 16 : 0;
	int rc = 0;
	BDFILE *b;
	memcpy(img, "VDB1", 4);
	img[4] = len & 255; img[5] = (len >> 8) & 255; img[6] = (len >> 16) & 255; img[7] = (len >> 24) & 255;
	memset(img + 8, 0, 8);
	memcpy(img + 16, data, len);
	while (first < n && first < oldn && img[first] == (*image)[first])
		first++;
	last = n;
	if (n <= oldn)
		while (last > first && img[last - 1] == (*image)[last - 1])
			last--;
	if (last > first && (b = bd_file(dir, name, 1, &rc)))
	{
		rc = bd_rw(b, BD_WRITE, first, img + first, (int)(last - first));
		if (!rc && bd_cb(dir))
			bd_io(BD_FLUSH, b->handle, 0, NULL, 0);
	}
	vdb_trace("store %s/%s: %d of %d bytes, status %d", dir, name, (int)(last - first), (int)n, rc);
	if (rc)
	{
		free(img);
		return rc;
	}
	free(*image);
	*image = img;
	*imagelen = len;
	return 0;
}
