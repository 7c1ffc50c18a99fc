/*
 * Stand-in for Windows Installer's msi.dll on Linux: the W entry points the
 * editor's core calls, implemented over libmsi.
 *
 * Built as a shared object literally named "msi.dll" so that Mono's
 * [DllImport("msi.dll", CharSet = CharSet.Unicode)] finds it next to the
 * assembly.  Windows ABI shapes, Linux calling convention:
 *   MSIHANDLE, UINT, DWORD = uint32_t; BOOL = int32_t;
 *   LPCWSTR / LPWSTR = uint16_t * (UTF-16LE, not wchar_t).
 * libmsi speaks UTF-8; strings are converted at this boundary and all
 * lengths reported to the caller are in UTF-16 code units.
 *
 * Threads: libmsi is not thread safe, so every exported function holds one
 * global mutex for its whole body (the exported wrapper locks, calls the
 * static do_* implementation, unlocks).
 *
 * To add an entry point: write a static do_Xxx() using the handle helpers,
 * then an exported wrapper with the LOCKED() macro below.
 */
#include <stdint.h>
#include <string.h>
#include <stdlib.h>
#include <errno.h>
#include <stdio.h>
#include <glib.h>
#include <gio/gio.h>
#include <libmsi.h>

typedef uint32_t MSIHANDLE;
typedef uint32_t UINT;
typedef uint32_t DWORD;
typedef int32_t BOOL;
typedef uint16_t WCHAR;
typedef const WCHAR *LPCWSTR;
typedef WCHAR *LPWSTR;
typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;

#define MSIAPI __attribute__((visibility("default")))

/* Windows error codes */
#define ERROR_SUCCESS             0
#define ERROR_ACCESS_DENIED       5
#define ERROR_INVALID_HANDLE      6
#define ERROR_NOT_ENOUGH_MEMORY   8
#define ERROR_INVALID_DATA        13
#define ERROR_OUTOFMEMORY         14
#define ERROR_INVALID_PARAMETER   87
#define ERROR_OPEN_FAILED         110
#define ERROR_CALL_NOT_IMPLEMENTED 120
#define ERROR_BAD_PATHNAME        161
#define ERROR_MORE_DATA           234
#define ERROR_NO_MORE_ITEMS       259
#define ERROR_NOT_FOUND           1168
#define ERROR_CONTINUE            1246
#define ERROR_UNKNOWN_PROPERTY    1608
#define ERROR_BAD_QUERY_SYNTAX    1615
#define ERROR_INVALID_FIELD       1616
#define ERROR_FUNCTION_FAILED     1627
#define ERROR_INVALID_TABLE       1628
#define ERROR_DATATYPE_MISMATCH   1629
#define ERROR_CREATE_FAILED       1631
#define ERROR_INVALID_DATATYPE    1804

#define MSI_NULL_INTEGER          ((int)0x80000000)

/* MsiOpenDatabase persist modes (szPersist values below 0x10000) */
#define MSIDBOPEN_READONLY        0
#define MSIDBOPEN_TRANSACT        1
#define MSIDBOPEN_DIRECT          2
#define MSIDBOPEN_CREATE          3
#define MSIDBOPEN_CREATEDIRECT    4
#define MSIDBOPEN_PATCHFILE       16   /* 32 / sizeof(WCHAR) */

/* Summary information property types (VARENUM) */
#define VT_EMPTY                  0
#define VT_I2                     2
#define VT_I4                     3
#define VT_LPSTR                  30
#define VT_FILETIME               64
#define PID_CODEPAGE              1
#define PID_MAX                   19   /* PID_SECURITY */

/* ------------------------------------------------------------------ */
/* Handle table                                                        */

typedef enum { H_DATABASE = 1, H_VIEW, H_RECORD, H_SUMINFO } HandleType;

typedef struct {           /* a record field's stream, read once */
    GBytes *data;
    gsize pos;
} StreamCache;

typedef struct {
    HandleType type;
    gpointer obj;            /* LibmsiDatabase/Query/Record/SummaryInfo */
    LibmsiDatabase *db;      /* view, summary info: keeps the database alive */
    gboolean executed;       /* view */
    guint markers;           /* view: number of '?' parameters in the query */
    StreamCache *streams;    /* record: count+1 entries, allocated lazily */
    guint update_count;      /* summary info */
    gboolean owns_db;        /* summary info opened from a path */
} Handle;

static GMutex msi_lock;       /* static GMutex needs no init */
static GHashTable *handles;  /* MSIHANDLE -> Handle* */
static MSIHANDLE next_handle = 1;

#define LOCKED(type, call) \
    do { type r_; g_mutex_lock(&msi_lock); r_ = (call); \
         g_mutex_unlock(&msi_lock); return r_; } while (0)

static void stream_cache_clear(StreamCache *sc)
{
    if (sc->data)
        g_bytes_unref(sc->data);
    sc->data = NULL;
    sc->pos = 0;
}

static void handle_free(gpointer p)
{
    Handle *h = p;
    if (h->type == H_VIEW && h->executed)
        libmsi_query_close(h->obj, NULL);
    if (h->streams) {
        guint n = libmsi_record_get_field_count(h->obj);
        for (guint i = 0; i <= n; i++)
            stream_cache_clear(&h->streams[i]);
        g_free(h->streams);
    }
    if (h->obj)
        g_object_unref(h->obj);
    if (h->db)
        g_object_unref(h->db);
    g_free(h);
}

/* Takes ownership of obj (and of db if given). Returns 0 on failure. */
static MSIHANDLE handle_new(HandleType type, gpointer obj, LibmsiDatabase *db)
{
    Handle *h;
    if (!handles)
        handles = g_hash_table_new_full(g_direct_hash, g_direct_equal, NULL, handle_free);
    while (next_handle == 0 ||
           g_hash_table_contains(handles, GUINT_TO_POINTER(next_handle)))
        next_handle++;
    h = g_new0(Handle, 1);
    h->type = type;
    h->obj = obj;
    h->db = db;
    g_hash_table_insert(handles, GUINT_TO_POINTER(next_handle), h);
    return next_handle++;
}

static Handle *handle_get(MSIHANDLE id, HandleType type)
{
    Handle *h;
    if (!handles || id == 0)
        return NULL;
    h = g_hash_table_lookup(handles, GUINT_TO_POINTER(id));
    return h && h->type == type ? h : NULL;
}

/* ------------------------------------------------------------------ */
/* Helpers                                                             */

/* Map a libmsi GError to a Windows error code and free it. */
static UINT map_error(GError *err, UINT fallback)
{
    UINT r = fallback;
    if (!err)
        return fallback;
    if (err->domain == LIBMSI_RESULT_ERROR) {
        switch (err->code) {
        case LIBMSI_RESULT_ACCESS_DENIED:        r = ERROR_ACCESS_DENIED; break;
        case LIBMSI_RESULT_INVALID_HANDLE:       r = ERROR_INVALID_HANDLE; break;
        case LIBMSI_RESULT_NOT_ENOUGH_MEMORY:    r = ERROR_NOT_ENOUGH_MEMORY; break;
        case LIBMSI_RESULT_INVALID_DATA:         r = ERROR_INVALID_DATA; break;
        case LIBMSI_RESULT_OUTOFMEMORY:          r = ERROR_OUTOFMEMORY; break;
        case LIBMSI_RESULT_INVALID_PARAMETER:    r = ERROR_INVALID_PARAMETER; break;
        case LIBMSI_RESULT_OPEN_FAILED:          r = ERROR_OPEN_FAILED; break;
        case LIBMSI_RESULT_CALL_NOT_IMPLEMENTED: r = ERROR_CALL_NOT_IMPLEMENTED; break;
        case LIBMSI_RESULT_MORE_DATA:            r = ERROR_MORE_DATA; break;
        case LIBMSI_RESULT_NOT_FOUND:            r = ERROR_NOT_FOUND; break;
        case LIBMSI_RESULT_CONTINUE:             r = ERROR_CONTINUE; break;
        case LIBMSI_RESULT_UNKNOWN_PROPERTY:     r = ERROR_UNKNOWN_PROPERTY; break;
        case LIBMSI_RESULT_BAD_QUERY_SYNTAX:     r = ERROR_BAD_QUERY_SYNTAX; break;
        case LIBMSI_RESULT_INVALID_FIELD:        r = ERROR_INVALID_FIELD; break;
        case LIBMSI_RESULT_FUNCTION_FAILED:      r = ERROR_FUNCTION_FAILED; break;
        case LIBMSI_RESULT_INVALID_TABLE:        r = ERROR_INVALID_TABLE; break;
        case LIBMSI_RESULT_DATATYPE_MISMATCH:    r = ERROR_DATATYPE_MISMATCH; break;
        case LIBMSI_RESULT_INVALID_DATATYPE:     r = ERROR_INVALID_DATATYPE; break;
        default:                                 r = ERROR_FUNCTION_FAILED; break;
        }
    } else {
        r = ERROR_FUNCTION_FAILED;
    }
    g_error_free(err);
    return r;
}

/* UTF-16 (NUL-terminated) -> newly allocated UTF-8; NULL if s is NULL or invalid. */
static char *to_utf8(LPCWSTR s)
{
    return s ? g_utf16_to_utf8((const gunichar2 *)s, -1, NULL, NULL, NULL) : NULL;
}

/*
 * Copy a UTF-8 string out to a caller's UTF-16 buffer with Windows' rules:
 * *pcch in = buffer size incl. terminator; out = length without terminator.
 * NULL buffer: just report the length.  Too small: ERROR_MORE_DATA, as much
 * as fits is written, terminated.
 */
static UINT copy_out(const char *utf8, LPWSTR buf, DWORD *pcch)
{
    glong len = 0;
    gunichar2 *w;
    UINT r = ERROR_SUCCESS;

    if (!pcch)
        return buf ? ERROR_INVALID_PARAMETER : ERROR_SUCCESS;
    w = g_utf8_to_utf16(utf8 ? utf8 : "", -1, NULL, &len, NULL);
    if (!w) {
        /* invalid UTF-8 from the file: degrade gracefully */
        gchar *fixed = g_utf8_make_valid(utf8, -1);
        w = g_utf8_to_utf16(fixed, -1, NULL, &len, NULL);
        g_free(fixed);
        if (!w)
            return ERROR_FUNCTION_FAILED;
    }
    if (buf) {
        if ((DWORD)len < *pcch) {
            memcpy(buf, w, (len + 1) * sizeof(WCHAR));
        } else {
            if (*pcch > 0) {
                memcpy(buf, w, (*pcch - 1) * sizeof(WCHAR));
                buf[*pcch - 1] = 0;
            }
            r = ERROR_MORE_DATA;
        }
    }
    *pcch = (DWORD)len;
    g_free(w);
    return r;
}

static glong utf16_len(const char *utf8)
{
    glong len = 0;
    gunichar2 *w = g_utf8_to_utf16(utf8 ? utf8 : "", -1, NULL, &len, NULL);
    g_free(w);
    return w ? len : 0;
}

/* Strict decimal integer in int32 range ("-12", "7"), as MsiRecordGetInteger accepts. */
static gboolean parse_int(const char *s, int *out)
{
    char *end;
    long long v;
    if (!s || !*s || (*s != '-' && !g_ascii_isdigit(*s)))
        return FALSE;
    errno = 0;
    v = strtoll(s, &end, 10);
    if (errno || *end || v < INT32_MIN || v > INT32_MAX)
        return FALSE;
    *out = (int)v;
    return TRUE;
}

/* Record field kinds, told apart without tripping libmsi's warnings. */
typedef enum { F_NULL, F_INT, F_STRING, F_STREAM } FieldKind;

static gboolean record_field_is_stream(LibmsiRecord *rec, UINT field)
{
    GInputStream *in;
    if (libmsi_record_is_null(rec, field))
        return FALSE;
    in = libmsi_record_get_stream(rec, field);
    if (!in)
        return FALSE;
    g_object_unref(in);
    return TRUE;
}

/*
 * libmsi exposes no field type: a non-stream field whose text is a canonical
 * decimal integer is taken as an integer (a string field holding "42" is thus
 * reported as an integer by MsiRecordDataSize only).
 */
static FieldKind record_field_kind(LibmsiRecord *rec, UINT field, char **text)
{
    char *s;
    int v;
    FieldKind k;
    if (text)
        *text = NULL;
    if (field > libmsi_record_get_field_count(rec) || libmsi_record_is_null(rec, field))
        return F_NULL;
    if (record_field_is_stream(rec, field))
        return F_STREAM;
    s = libmsi_record_get_string(rec, field);
    k = F_STRING;
    if (parse_int(s, &v)) {
        char buf[16];
        g_snprintf(buf, sizeof buf, "%d", v);
        if (strcmp(buf, s) == 0)
            k = F_INT;
    }
    if (text)
        *text = s;
    else
        g_free(s);
    return k;
}

static void record_forget_stream(Handle *h, UINT field)
{
    if (h->streams)
        stream_cache_clear(&h->streams[field]);
}

/* The field's stream, read whole on first use. NULL if not a stream. */
static StreamCache *record_stream(Handle *h, UINT field)
{
    LibmsiRecord *rec = h->obj;
    StreamCache *sc;
    GInputStream *in;
    GOutputStream *out;
    gssize n;

    if (field > libmsi_record_get_field_count(rec))
        return NULL;
    if (!h->streams)
        h->streams = g_new0(StreamCache, libmsi_record_get_field_count(rec) + 1);
    sc = &h->streams[field];
    if (sc->data)
        return sc;
    if (libmsi_record_is_null(rec, field) || !(in = libmsi_record_get_stream(rec, field)))
        return NULL;
    out = g_memory_output_stream_new_resizable();
    n = g_output_stream_splice(out, in, G_OUTPUT_STREAM_SPLICE_CLOSE_SOURCE |
                               G_OUTPUT_STREAM_SPLICE_CLOSE_TARGET, NULL, NULL);
    if (n >= 0)
        sc->data = g_memory_output_stream_steal_as_bytes(G_MEMORY_OUTPUT_STREAM(out));
    g_object_unref(out);
    g_object_unref(in);
    sc->pos = 0;
    return sc->data ? sc : NULL;
}

/* Number of '?' parameter markers outside 'strings' and `names`. */
static guint count_markers(const char *sql)
{
    guint n = 0;
    char quote = 0;
    for (; *sql; sql++) {
        if (quote)
            quote = *sql == quote ? 0 : quote;
        else if (*sql == '\'' || *sql == '`')
            quote = *sql;
        else if (*sql == '?')
            n++;
    }
    return n;
}

/*
 * The database's string pool codepage (0 = ANSI, which libmsi takes as 1252),
 * read once from the _ForceCodepage export and kept on the object.
 */
static guint db_codepage(LibmsiDatabase *db)
{
    gpointer cached = g_object_get_data(G_OBJECT(db), "msi-dll-codepage");
    guint cp = 0;
    FILE *f;
    if (cached)
        return GPOINTER_TO_UINT(cached) - 1;
    if ((f = tmpfile())) {
        char buf[128] = "";
        if (libmsi_database_export(db, "_ForceCodepage", fileno(f), NULL)) {
            size_t n;
            rewind(f);
            n = fread(buf, 1, sizeof buf - 1, f);
            buf[n] = 0;
            cp = (guint)strtoul(g_strchug(buf), NULL, 10); /* "\r\n\r\n<cp>\t_ForceCodepage" */
        }
        fclose(f);
    }
    g_object_set_data(G_OBJECT(db), "msi-dll-codepage", GUINT_TO_POINTER(cp + 1));
    return cp;
}

/*
 * libmsi crashes on commit when a string holds characters its codepage
 * cannot store (e.g. "a\u65e5" in a 1252 database).  Like Windows' lossy
 * conversion, replace those by '?'.  Returns a new string or NULL when s
 * can be stored as is.
 */
static char *fit_codepage(LibmsiDatabase *db, const char *s)
{
    guint cp;
    char *charset, *narrow, *wide = NULL;
    const char *p;

    for (p = s; *p && !(*p & 0x80); p++)
        ;
    if (!*p || (cp = db_codepage(db)) == 65001)
        return NULL;
    charset = g_strdup_printf("CP%u", cp ? cp : 1252);
    narrow = g_convert_with_fallback(s, -1, charset, "UTF-8", "?", NULL, NULL, NULL);
    if (narrow)
        wide = g_convert(narrow, -1, "UTF-8", charset, NULL, NULL, NULL);
    g_free(narrow);
    g_free(charset);
    if (wide && strcmp(wide, s) == 0) {
        g_free(wide);
        wide = NULL;
    }
    return wide;
}

/* fit_codepage() the string fields of a parameter record, in place. */
static void record_fit_codepage(LibmsiDatabase *db, LibmsiRecord *rec)
{
    guint n = libmsi_record_get_field_count(rec);
    for (guint i = 1; i <= n; i++) {
        char *s, *t;
        if (libmsi_record_is_null(rec, i) || record_field_is_stream(rec, i))
            continue;
        s = libmsi_record_get_string(rec, i);
        if (s && (t = fit_codepage(db, s))) {
            libmsi_record_set_string(rec, i, t);
            g_free(t);
        }
        g_free(s);
    }
}

/* ------------------------------------------------------------------ */
/* Database                                                            */

static UINT do_OpenDatabase(LPCWSTR szDatabasePath, LPCWSTR szPersist, MSIHANDLE *phDatabase)
{
    uintptr_t mode = (uintptr_t)szPersist;
    guint flags;
    char *path, *persist = NULL;
    LibmsiDatabase *db;
    GError *err = NULL;
    gboolean create = FALSE;

    if (!szDatabasePath || !phDatabase)
        return ERROR_INVALID_PARAMETER;
    *phDatabase = 0;

    if (mode >= 0x10000) {
        /* szPersist is the output path: read the source, write there on commit */
        if (!(persist = to_utf8(szPersist)))
            return ERROR_INVALID_PARAMETER;
        flags = LIBMSI_DB_FLAGS_TRANSACT;
    } else {
        flags = (mode & MSIDBOPEN_PATCHFILE) ? LIBMSI_DB_FLAGS_PATCH : 0;
        switch (mode & ~(uintptr_t)MSIDBOPEN_PATCHFILE) {
        case MSIDBOPEN_READONLY:     flags |= LIBMSI_DB_FLAGS_READONLY; break;
        case MSIDBOPEN_TRANSACT:
        case MSIDBOPEN_DIRECT:       flags |= LIBMSI_DB_FLAGS_TRANSACT; break; /* no direct mode */
        case MSIDBOPEN_CREATE:
        case MSIDBOPEN_CREATEDIRECT: flags |= LIBMSI_DB_FLAGS_CREATE; create = TRUE; break;
        default:                     return ERROR_INVALID_PARAMETER;
        }
    }
    if (!(path = to_utf8(szDatabasePath))) {
        g_free(persist);
        return ERROR_INVALID_PARAMETER;
    }
    db = libmsi_database_new(path, flags, persist, &err);
    g_free(path);
    g_free(persist);
    if (!db) {
        /* libmsi reports a missing or foreign file as NULL without an error */
        if (err)
            g_error_free(err);
        return create ? ERROR_CREATE_FAILED : ERROR_OPEN_FAILED;
    }
    if (err)
        g_error_free(err);
    *phDatabase = handle_new(H_DATABASE, db, NULL);
    return ERROR_SUCCESS;
}

static UINT do_DatabaseCommit(MSIHANDLE hDatabase)
{
    Handle *h = handle_get(hDatabase, H_DATABASE);
    GError *err = NULL;
    if (!h)
        return ERROR_INVALID_HANDLE;
    if (libmsi_database_is_readonly(h->obj))
        return ERROR_SUCCESS;
    if (!libmsi_database_commit(h->obj, &err) || err)
        return map_error(err, ERROR_FUNCTION_FAILED);
    return ERROR_SUCCESS;
}

static UINT do_DatabaseGetPrimaryKeys(MSIHANDLE hDatabase, LPCWSTR szTableName, MSIHANDLE *phRecord)
{
    Handle *h = handle_get(hDatabase, H_DATABASE);
    LibmsiRecord *rec;
    GError *err = NULL;
    char *table;

    if (!h)
        return ERROR_INVALID_HANDLE;
    if (!szTableName || !phRecord || !(table = to_utf8(szTableName)))
        return ERROR_INVALID_PARAMETER;
    *phRecord = 0;
    rec = libmsi_database_get_primary_keys(h->obj, table, &err);
    g_free(table);
    /* on failure libmsi may return a bogus non-NULL pointer: trust the error */
    if (err || !rec)
        return map_error(err, ERROR_INVALID_TABLE);
    *phRecord = handle_new(H_RECORD, rec, NULL);
    return ERROR_SUCCESS;
}

/* ------------------------------------------------------------------ */
/* Views                                                               */

static UINT do_DatabaseOpenView(MSIHANDLE hDatabase, LPCWSTR szQuery, MSIHANDLE *phView)
{
    Handle *h = handle_get(hDatabase, H_DATABASE);
    LibmsiQuery *q;
    GError *err = NULL;
    char *sql, *fitted;

    if (!h)
        return ERROR_INVALID_HANDLE;
    if (!szQuery || !phView || !(sql = to_utf8(szQuery)))
        return ERROR_INVALID_PARAMETER;
    *phView = 0;
    if ((fitted = fit_codepage(h->obj, sql))) {
        g_free(sql);
        sql = fitted;
    }
    /* libmsi reports an unknown table or column as bad syntax too */
    q = libmsi_query_new(h->obj, sql, &err);
    if (!q) {
        g_free(sql);
        return map_error(err, ERROR_BAD_QUERY_SYNTAX);
    }
    if (err)
        g_error_free(err);
    *phView = handle_new(H_VIEW, q, g_object_ref(h->obj));
    handle_get(*phView, H_VIEW)->markers = count_markers(sql);
    g_free(sql);
    return ERROR_SUCCESS;
}

static UINT do_ViewExecute(MSIHANDLE hView, MSIHANDLE hRecord)
{
    Handle *h = handle_get(hView, H_VIEW), *r = NULL;
    GError *err = NULL;
    gboolean ok;

    if (!h)
        return ERROR_INVALID_HANDLE;
    if (hRecord && !(r = handle_get(hRecord, H_RECORD)))
        return ERROR_INVALID_HANDLE;
    /* libmsi crashes or corrupts memory when the record has fewer fields
       than the query has '?' markers (NULL included), and when a query
       without markers gets an empty record: refuse the one, drop the other */
    if (h->markers && (!r || libmsi_record_get_field_count(r->obj) < h->markers))
        return ERROR_INVALID_PARAMETER;
    if (h->markers)
        record_fit_codepage(h->db, r->obj);
    ok = libmsi_query_execute(h->obj, h->markers ? r->obj : NULL, &err);
    if (!ok || err)
        return map_error(err, ERROR_FUNCTION_FAILED);
    h->executed = TRUE;
    return ERROR_SUCCESS;
}

static UINT do_ViewFetch(MSIHANDLE hView, MSIHANDLE *phRecord)
{
    Handle *h = handle_get(hView, H_VIEW);
    LibmsiRecord *rec;
    GError *err = NULL;

    if (!h)
        return ERROR_INVALID_HANDLE;
    if (!phRecord)
        return ERROR_INVALID_PARAMETER;
    *phRecord = 0;
    if (!h->executed)
        return ERROR_FUNCTION_FAILED;
    rec = libmsi_query_fetch(h->obj, &err);
    if (!rec)
        return map_error(err, ERROR_NO_MORE_ITEMS);
    if (err)
        g_error_free(err);
    *phRecord = handle_new(H_RECORD, rec, NULL);
    return ERROR_SUCCESS;
}

static UINT do_ViewClose(MSIHANDLE hView)
{
    Handle *h = handle_get(hView, H_VIEW);
    GError *err = NULL;

    if (!h)
        return ERROR_INVALID_HANDLE;
    if (!h->executed)
        return ERROR_SUCCESS;
    h->executed = FALSE;
    if (!libmsi_query_close(h->obj, &err) || err)
        return map_error(err, ERROR_FUNCTION_FAILED);
    return ERROR_SUCCESS;
}

static UINT do_ViewGetColumnInfo(MSIHANDLE hView, int eColumnInfo, MSIHANDLE *phRecord)
{
    Handle *h = handle_get(hView, H_VIEW);
    LibmsiRecord *rec;
    GError *err = NULL;

    if (!h)
        return ERROR_INVALID_HANDLE;
    if (!phRecord || (eColumnInfo != LIBMSI_COL_INFO_NAMES && eColumnInfo != LIBMSI_COL_INFO_TYPES))
        return ERROR_INVALID_PARAMETER;
    *phRecord = 0;
    rec = libmsi_query_get_column_info(h->obj, (LibmsiColInfo)eColumnInfo, &err);
    if (!rec || err) {
        if (rec)
            g_object_unref(rec);
        return map_error(err, ERROR_FUNCTION_FAILED);
    }
    *phRecord = handle_new(H_RECORD, rec, NULL);
    return ERROR_SUCCESS;
}

/* ------------------------------------------------------------------ */
/* Records                                                             */

static MSIHANDLE do_CreateRecord(UINT cParams)
{
    if (cParams > 65535)
        return 0;
    return handle_new(H_RECORD, libmsi_record_new(cParams), NULL);
}

static UINT do_RecordGetFieldCount(MSIHANDLE hRecord)
{
    Handle *h = handle_get(hRecord, H_RECORD);
    return h ? libmsi_record_get_field_count(h->obj) : (UINT)-1;
}

static BOOL do_RecordIsNull(MSIHANDLE hRecord, UINT iField)
{
    Handle *h = handle_get(hRecord, H_RECORD);
    if (!h)
        return 0;
    if (iField > libmsi_record_get_field_count(h->obj))
        return 1;
    return libmsi_record_is_null(h->obj, iField) ? 1 : 0;
}

static int do_RecordGetInteger(MSIHANDLE hRecord, UINT iField)
{
    Handle *h = handle_get(hRecord, H_RECORD);
    char *s;
    int v = MSI_NULL_INTEGER;
    FieldKind k;

    if (!h)
        return MSI_NULL_INTEGER;
    k = record_field_kind(h->obj, iField, &s);
    if ((k == F_INT || k == F_STRING) && !parse_int(s, &v))
        v = MSI_NULL_INTEGER;
    g_free(s);
    return v;
}

static UINT do_RecordGetString(MSIHANDLE hRecord, UINT iField, LPWSTR szValueBuf, DWORD *pcchValueBuf)
{
    Handle *h = handle_get(hRecord, H_RECORD);
    char *s;
    UINT r;

    if (!h)
        return ERROR_INVALID_HANDLE;
    if (szValueBuf && !pcchValueBuf)
        return ERROR_INVALID_PARAMETER;
    if (record_field_kind(h->obj, iField, &s) == F_STREAM) {
        /* like Windows: a stream field has no string value */
        if (pcchValueBuf) {
            if (szValueBuf && *pcchValueBuf > 0)
                szValueBuf[0] = 0;
            *pcchValueBuf = 0;
        }
        return ERROR_INVALID_PARAMETER;
    }
    r = copy_out(s, szValueBuf, pcchValueBuf); /* null or out of range -> "" */
    g_free(s);
    return r;
}

static UINT do_RecordDataSize(MSIHANDLE hRecord, UINT iField)
{
    Handle *h = handle_get(hRecord, H_RECORD);
    StreamCache *sc;
    char *s;
    UINT n = 0;

    if (!h)
        return 0;
    switch (record_field_kind(h->obj, iField, &s)) {
    case F_NULL:   n = 0; break;
    case F_INT:    n = sizeof(int); break;
    case F_STRING: n = (UINT)utf16_len(s); break;
    case F_STREAM: sc = record_stream(h, iField); n = sc ? (UINT)g_bytes_get_size(sc->data) : 0; break;
    }
    g_free(s);
    return n;
}

static UINT do_RecordSetInteger(MSIHANDLE hRecord, UINT iField, int iValue)
{
    Handle *h = handle_get(hRecord, H_RECORD);
    gboolean ok;

    if (!h)
        return ERROR_INVALID_HANDLE;
    if (iField > libmsi_record_get_field_count(h->obj))
        return ERROR_INVALID_PARAMETER;
    record_forget_stream(h, iField);
    /* libmsi stores MSI_NULL_INTEGER as a non-null int: clear the field instead */
    ok = iValue == MSI_NULL_INTEGER ? libmsi_record_set_string(h->obj, iField, NULL)
                                    : libmsi_record_set_int(h->obj, iField, iValue);
    return ok ? ERROR_SUCCESS : ERROR_FUNCTION_FAILED;
}

static UINT do_RecordSetString(MSIHANDLE hRecord, UINT iField, LPCWSTR szValue)
{
    Handle *h = handle_get(hRecord, H_RECORD);
    char *s = NULL;
    gboolean ok;

    if (!h)
        return ERROR_INVALID_HANDLE;
    if (iField > libmsi_record_get_field_count(h->obj))
        return ERROR_INVALID_PARAMETER;
    if (szValue && szValue[0] && !(s = to_utf8(szValue)))
        return ERROR_INVALID_PARAMETER;
    record_forget_stream(h, iField);
    ok = libmsi_record_set_string(h->obj, iField, s); /* NULL -> null field */
    g_free(s);
    return ok ? ERROR_SUCCESS : ERROR_FUNCTION_FAILED;
}

static UINT do_RecordSetStream(MSIHANDLE hRecord, UINT iField, LPCWSTR szFilePath)
{
    Handle *h = handle_get(hRecord, H_RECORD);
    char *path;
    gboolean ok;

    if (!h)
        return ERROR_INVALID_HANDLE;
    if (iField == 0 || iField > libmsi_record_get_field_count(h->obj))
        return ERROR_INVALID_PARAMETER;
    if (!szFilePath) {
        /* NULL path: rewind the field's stream */
        if (!record_field_is_stream(h->obj, iField))
            return ERROR_INVALID_PARAMETER;
        if (h->streams)
            h->streams[iField].pos = 0;
        return ERROR_SUCCESS;
    }
    if (!(path = to_utf8(szFilePath)))
        return ERROR_INVALID_PARAMETER;
    if (!g_file_test(path, G_FILE_TEST_IS_REGULAR)) {
        g_free(path);
        return ERROR_BAD_PATHNAME;
    }
    record_forget_stream(h, iField);
    ok = libmsi_record_load_stream(h->obj, iField, path);
    g_free(path);
    return ok ? ERROR_SUCCESS : ERROR_BAD_PATHNAME;
}

static UINT do_RecordReadStream(MSIHANDLE hRecord, UINT iField, char *szDataBuf, DWORD *pcbDataBuf)
{
    Handle *h = handle_get(hRecord, H_RECORD);
    StreamCache *sc;
    gsize size, n;

    if (!h)
        return ERROR_INVALID_HANDLE;
    if (!pcbDataBuf || iField > libmsi_record_get_field_count(h->obj))
        return ERROR_INVALID_PARAMETER;
    if (!(sc = record_stream(h, iField)))
        return ERROR_INVALID_DATATYPE;
    size = g_bytes_get_size(sc->data);
    n = size - sc->pos;
    if (!szDataBuf) {
        *pcbDataBuf = (DWORD)n;
        return ERROR_SUCCESS;
    }
    if (n > *pcbDataBuf)
        n = *pcbDataBuf;
    memcpy(szDataBuf, (const char *)g_bytes_get_data(sc->data, NULL) + sc->pos, n);
    sc->pos += n;
    *pcbDataBuf = (DWORD)n;
    return ERROR_SUCCESS;
}

/* ------------------------------------------------------------------ */
/* Summary information                                                 */

static UINT do_GetSummaryInformation(MSIHANDLE hDatabase, LPCWSTR szDatabasePath,
                                     UINT uiUpdateCount, MSIHANDLE *phSummaryInfo)
{
    LibmsiDatabase *db;
    LibmsiSummaryInfo *si;
    GError *err = NULL;
    gboolean owns = FALSE;
    Handle *h;
    MSIHANDLE id;

    if (!phSummaryInfo)
        return ERROR_INVALID_PARAMETER;
    *phSummaryInfo = 0;
    if (hDatabase) {
        if (!(h = handle_get(hDatabase, H_DATABASE)))
            return ERROR_INVALID_HANDLE;
        db = g_object_ref(h->obj);
    } else {
        char *path = to_utf8(szDatabasePath);
        if (!path)
            return ERROR_INVALID_PARAMETER;
        db = libmsi_database_new(path, uiUpdateCount ? LIBMSI_DB_FLAGS_TRANSACT
                                                     : LIBMSI_DB_FLAGS_READONLY, NULL, &err);
        g_free(path);
        if (err)
            g_clear_error(&err);
        if (!db)
            return ERROR_OPEN_FAILED;
        owns = TRUE;
    }
    si = libmsi_summary_info_new(db, uiUpdateCount, &err);
    if (!si) {
        g_object_unref(db);
        return map_error(err, ERROR_FUNCTION_FAILED);
    }
    if (err)
        g_error_free(err);
    id = handle_new(H_SUMINFO, si, db);
    h = handle_get(id, H_SUMINFO);
    h->update_count = uiUpdateCount;
    h->owns_db = owns;
    *phSummaryInfo = id;
    return ERROR_SUCCESS;
}

static UINT do_SummaryInfoGetProperty(MSIHANDLE hSummaryInfo, UINT uiProperty, UINT *puiDataType,
                                      int *piValue, FILETIME *pftValue, LPWSTR szValueBuf,
                                      DWORD *pcchValueBuf)
{
    Handle *h = handle_get(hSummaryInfo, H_SUMINFO);
    LibmsiPropertyType t;
    GError *err = NULL;
    guint64 ft;
    UINT r = ERROR_SUCCESS;

    if (!h)
        return ERROR_INVALID_HANDLE;
    if (szValueBuf && !pcchValueBuf)
        return ERROR_INVALID_PARAMETER;
    if (puiDataType)
        *puiDataType = VT_EMPTY;
    if (uiProperty > PID_MAX)
        return ERROR_UNKNOWN_PROPERTY;
    t = libmsi_summary_info_get_property_type(h->obj, uiProperty, &err);
    if (err)
        return map_error(err, ERROR_FUNCTION_FAILED);

    switch (t) {
    case LIBMSI_PROPERTY_TYPE_INT:
        if (puiDataType)
            *puiDataType = uiProperty == PID_CODEPAGE ? VT_I2 : VT_I4;
        if (piValue)
            *piValue = libmsi_summary_info_get_int(h->obj, uiProperty, NULL);
        break;
    case LIBMSI_PROPERTY_TYPE_STRING:
        if (puiDataType)
            *puiDataType = VT_LPSTR;
        r = copy_out(libmsi_summary_info_get_string(h->obj, uiProperty, NULL),
                     szValueBuf, pcchValueBuf);
        break;
    case LIBMSI_PROPERTY_TYPE_FILETIME:
        if (puiDataType)
            *puiDataType = VT_FILETIME;
        if (pftValue) {
            ft = libmsi_summary_info_get_filetime(h->obj, uiProperty, NULL);
            pftValue->dwLowDateTime = (uint32_t)ft;
            pftValue->dwHighDateTime = (uint32_t)(ft >> 32);
        }
        break;
    default: /* VT_EMPTY */
        break;
    }
    return r;
}

static UINT do_SummaryInfoSetProperty(MSIHANDLE hSummaryInfo, UINT uiProperty, UINT uiDataType,
                                      int iValue, FILETIME *pftValue, LPCWSTR szValue)
{
    Handle *h = handle_get(hSummaryInfo, H_SUMINFO);
    GError *err = NULL;
    gboolean ok;
    char *s;

    if (!h)
        return ERROR_INVALID_HANDLE;
    if (uiProperty > PID_MAX)
        return ERROR_DATATYPE_MISMATCH;
    if (h->update_count == 0)      /* opened with uiUpdateCount 0: read only */
        return ERROR_FUNCTION_FAILED;
    switch (uiDataType) {
    case VT_I2:
    case VT_I4:
        ok = libmsi_summary_info_set_int(h->obj, uiProperty, iValue, &err);
        break;
    case VT_LPSTR:
        if (!szValue || !(s = to_utf8(szValue)))
            return ERROR_INVALID_PARAMETER;
        ok = libmsi_summary_info_set_string(h->obj, uiProperty, s, &err);
        g_free(s);
        break;
    case VT_FILETIME:
        if (!pftValue)
            return ERROR_INVALID_PARAMETER;
        ok = libmsi_summary_info_set_filetime(h->obj, uiProperty,
                 ((guint64)pftValue->dwHighDateTime << 32) | pftValue->dwLowDateTime, &err);
        break;
    default:
        return ERROR_DATATYPE_MISMATCH;
    }
    if (!ok || err)
        return map_error(err, ERROR_FUNCTION_FAILED);
    return ERROR_SUCCESS;
}

static UINT do_SummaryInfoPersist(MSIHANDLE hSummaryInfo)
{
    Handle *h = handle_get(hSummaryInfo, H_SUMINFO);
    GError *err = NULL;

    if (!h)
        return ERROR_INVALID_HANDLE;
    if (h->update_count == 0)
        return ERROR_FUNCTION_FAILED;
    if (!libmsi_summary_info_persist(h->obj, &err) || err)
        return map_error(err, ERROR_FUNCTION_FAILED);
    /* opened from a path: Windows writes straight to the file */
    if (h->owns_db && (!libmsi_database_commit(h->db, &err) || err))
        return map_error(err, ERROR_FUNCTION_FAILED);
    return ERROR_SUCCESS;
}

/* ------------------------------------------------------------------ */
/* Handles                                                             */

static UINT do_CloseHandle(MSIHANDLE h)
{
    if (h == 0)
        return ERROR_SUCCESS;
    if (!handles || !g_hash_table_remove(handles, GUINT_TO_POINTER(h)))
        return ERROR_INVALID_HANDLE;
    return ERROR_SUCCESS;
}

/* ------------------------------------------------------------------ */
/* Exported entry points                                               */

MSIAPI UINT MsiOpenDatabaseW(LPCWSTR szDatabasePath, LPCWSTR szPersist, MSIHANDLE *phDatabase)
{ LOCKED(UINT, do_OpenDatabase(szDatabasePath, szPersist, phDatabase)); }

MSIAPI UINT MsiCloseHandle(MSIHANDLE hAny)
{ LOCKED(UINT, do_CloseHandle(hAny)); }

MSIAPI UINT MsiDatabaseOpenViewW(MSIHANDLE hDatabase, LPCWSTR szQuery, MSIHANDLE *phView)
{ LOCKED(UINT, do_DatabaseOpenView(hDatabase, szQuery, phView)); }

MSIAPI UINT MsiViewExecute(MSIHANDLE hView, MSIHANDLE hRecord)
{ LOCKED(UINT, do_ViewExecute(hView, hRecord)); }

MSIAPI UINT MsiViewFetch(MSIHANDLE hView, MSIHANDLE *phRecord)
{ LOCKED(UINT, do_ViewFetch(hView, phRecord)); }

MSIAPI UINT MsiViewClose(MSIHANDLE hView)
{ LOCKED(UINT, do_ViewClose(hView)); }

MSIAPI UINT MsiViewGetColumnInfo(MSIHANDLE hView, int eColumnInfo, MSIHANDLE *phRecord)
{ LOCKED(UINT, do_ViewGetColumnInfo(hView, eColumnInfo, phRecord)); }

MSIAPI UINT MsiDatabaseGetPrimaryKeysW(MSIHANDLE hDatabase, LPCWSTR szTableName, MSIHANDLE *phRecord)
{ LOCKED(UINT, do_DatabaseGetPrimaryKeys(hDatabase, szTableName, phRecord)); }

MSIAPI UINT MsiDatabaseCommit(MSIHANDLE hDatabase)
{ LOCKED(UINT, do_DatabaseCommit(hDatabase)); }

MSIAPI MSIHANDLE MsiCreateRecord(UINT cParams)
{ LOCKED(MSIHANDLE, do_CreateRecord(cParams)); }

MSIAPI UINT MsiRecordGetFieldCount(MSIHANDLE hRecord)
{ LOCKED(UINT, do_RecordGetFieldCount(hRecord)); }

MSIAPI BOOL MsiRecordIsNull(MSIHANDLE hRecord, UINT iField)
{ LOCKED(BOOL, do_RecordIsNull(hRecord, iField)); }

MSIAPI int MsiRecordGetInteger(MSIHANDLE hRecord, UINT iField)
{ LOCKED(int, do_RecordGetInteger(hRecord, iField)); }

MSIAPI UINT MsiRecordGetStringW(MSIHANDLE hRecord, UINT iField, LPWSTR szValueBuf, DWORD *pcchValueBuf)
{ LOCKED(UINT, do_RecordGetString(hRecord, iField, szValueBuf, pcchValueBuf)); }

MSIAPI UINT MsiRecordSetInteger(MSIHANDLE hRecord, UINT iField, int iValue)
{ LOCKED(UINT, do_RecordSetInteger(hRecord, iField, iValue)); }

MSIAPI UINT MsiRecordSetStringW(MSIHANDLE hRecord, UINT iField, LPCWSTR szValue)
{ LOCKED(UINT, do_RecordSetString(hRecord, iField, szValue)); }

MSIAPI UINT MsiRecordSetStreamW(MSIHANDLE hRecord, UINT iField, LPCWSTR szFilePath)
{ LOCKED(UINT, do_RecordSetStream(hRecord, iField, szFilePath)); }

MSIAPI UINT MsiRecordReadStream(MSIHANDLE hRecord, UINT iField, char *szDataBuf, DWORD *pcbDataBuf)
{ LOCKED(UINT, do_RecordReadStream(hRecord, iField, szDataBuf, pcbDataBuf)); }

MSIAPI UINT MsiRecordDataSize(MSIHANDLE hRecord, UINT iField)
{ LOCKED(UINT, do_RecordDataSize(hRecord, iField)); }

MSIAPI UINT MsiGetSummaryInformationW(MSIHANDLE hDatabase, LPCWSTR szDatabasePath,
                                      UINT uiUpdateCount, MSIHANDLE *phSummaryInfo)
{ LOCKED(UINT, do_GetSummaryInformation(hDatabase, szDatabasePath, uiUpdateCount, phSummaryInfo)); }

MSIAPI UINT MsiSummaryInfoGetPropertyW(MSIHANDLE hSummaryInfo, UINT uiProperty, UINT *puiDataType,
                                       int *piValue, FILETIME *pftValue, LPWSTR szValueBuf,
                                       DWORD *pcchValueBuf)
{ LOCKED(UINT, do_SummaryInfoGetProperty(hSummaryInfo, uiProperty, puiDataType, piValue,
                                         pftValue, szValueBuf, pcchValueBuf)); }

MSIAPI UINT MsiSummaryInfoSetPropertyW(MSIHANDLE hSummaryInfo, UINT uiProperty, UINT uiDataType,
                                       int iValue, FILETIME *pftValue, LPCWSTR szValue)
{ LOCKED(UINT, do_SummaryInfoSetProperty(hSummaryInfo, uiProperty, uiDataType, iValue,
                                         pftValue, szValue)); }

MSIAPI UINT MsiSummaryInfoPersist(MSIHANDLE hSummaryInfo)
{ LOCKED(UINT, do_SummaryInfoPersist(hSummaryInfo)); }
