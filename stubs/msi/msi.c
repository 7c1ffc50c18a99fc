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
 * Where libmsi has no (working) counterpart the stub does the work itself:
 * MsiDatabaseGenerateTransformW compares the two databases through libmsi
 * queries and writes a Windows Installer transform (.mst: string pool plus
 * one stream per changed table, in the transform stream format) with libgsf;
 * MsiDatabaseApplyTransformW reads such a file with libgsf, checks it
 * against the database and makes the changes
 * with SQL (libmsi_database_apply_transform of libmsi 0.101 misreads the
 * table stream names and changes nothing); MsiDatabaseMergeW merges through
 * queries too (libmsi_database_merge crashes on conflicts when no error
 * table is named); MsiCreateTransformSummaryInfoW adds the transform's
 * summary information stream; MsiGetFileVersionW reads a PE file's version
 * resource; MsiGetFileHashW is the MD5 that Windows Installer stores in
 * MsiFileHash.
 *
 * MsiOpenPackageW, MsiSetExternalUIW and MsiDoActionW are a plain stand-in
 * for the installer engine: a package handle is the package opened read
 * only, the UI handler is only kept, and MsiDoActionW runs nothing, so ICE
 * actions report nothing here.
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
#include <gsf/gsf-utils.h>
#include <gsf/gsf-infile.h>
#include <gsf/gsf-infile-msole.h>
#include <gsf/gsf-input-memory.h>
#include <gsf/gsf-input-stdio.h>
#include <gsf/gsf-outfile.h>
#include <gsf/gsf-outfile-msole.h>
#include <gsf/gsf-output-stdio.h>

typedef uint32_t MSIHANDLE;
typedef uint32_t UINT;
typedef uint32_t DWORD;
typedef int32_t BOOL;
typedef uint16_t WCHAR;
typedef const WCHAR *LPCWSTR;
typedef WCHAR *LPWSTR;
typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;
typedef struct { uint32_t dwFileHashInfoSize; uint32_t dwData[4]; } MSIFILEHASHINFO;
typedef int (*INSTALLUI_HANDLERW)(void *pvContext, UINT iMessageType, LPCWSTR szMessage);

#define MSIAPI __attribute__((visibility("default")))

/* Windows error codes */
#define ERROR_SUCCESS             0
#define ERROR_FILE_NOT_FOUND      2
#define ERROR_ACCESS_DENIED       5
#define ERROR_INVALID_HANDLE      6
#define ERROR_NOT_ENOUGH_MEMORY   8
#define ERROR_INVALID_DATA        13
#define ERROR_OUTOFMEMORY         14
#define ERROR_INVALID_PARAMETER   87
#define ERROR_OPEN_FAILED         110
#define ERROR_CALL_NOT_IMPLEMENTED 120
#define ERROR_BAD_PATHNAME        161
#define ERROR_NO_DATA             232
#define ERROR_MORE_DATA           234
#define ERROR_NO_MORE_ITEMS       259
#define ERROR_FILE_INVALID        1006
#define ERROR_NOT_FOUND           1168
#define ERROR_CONTINUE            1246
#define ERROR_UNKNOWN_PROPERTY    1608
#define ERROR_BAD_QUERY_SYNTAX    1615
#define ERROR_INSTALL_PACKAGE_OPEN_FAILED 1619
#define ERROR_INSTALL_TRANSFORM_FAILURE   1624
#define ERROR_INVALID_FIELD       1616
#define ERROR_FUNCTION_FAILED     1627
#define ERROR_INVALID_TABLE       1628
#define ERROR_DATATYPE_MISMATCH   1629
#define ERROR_CREATE_FAILED       1631
#define ERROR_INVALID_DATATYPE    1804

#define MSI_NULL_INTEGER          ((int)0x80000000)

/* MsiOpenDatabase persist modes: the two the core passes (else read only) */
#define MSIDBOPEN_TRANSACT        1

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

typedef enum { H_DATABASE = 1, H_VIEW, H_RECORD, H_SUMINFO, H_PACKAGE } HandleType;

typedef struct {           /* a record field's stream, read once */
    GBytes *data;
    gsize pos;
} StreamCache;

typedef struct {
    HandleType type;
    gpointer obj;            /* LibmsiDatabase/Query/Record/SummaryInfo; package: its database */
    LibmsiDatabase *db;      /* view, summary info: keeps the database alive */
    gboolean executed;       /* view */
    guint markers;           /* view: number of '?' parameters in the query */
    StreamCache *streams;    /* record: count+1 entries, allocated lazily */
    guint update_count;      /* summary info */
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

/* The whole of a stream. */
static GBytes *read_all(GInputStream *in)
{
    GOutputStream *out = g_memory_output_stream_new_resizable();
    GBytes *b = NULL;
    if (g_output_stream_splice(out, in, G_OUTPUT_STREAM_SPLICE_CLOSE_SOURCE |
                               G_OUTPUT_STREAM_SPLICE_CLOSE_TARGET, NULL, NULL) >= 0)
        b = g_memory_output_stream_steal_as_bytes(G_MEMORY_OUTPUT_STREAM(out));
    g_object_unref(out);
    return b;
}

/* The field's stream, read whole on first use. NULL if not a stream. */
static StreamCache *record_stream(Handle *h, UINT field)
{
    LibmsiRecord *rec = h->obj;
    StreamCache *sc;
    GInputStream *in;

    if (field > libmsi_record_get_field_count(rec))
        return NULL;
    if (!h->streams)
        h->streams = g_new0(StreamCache, libmsi_record_get_field_count(rec) + 1);
    sc = &h->streams[field];
    if (sc->data)
        return sc;
    if (libmsi_record_is_null(rec, field) || !(in = libmsi_record_get_stream(rec, field)))
        return NULL;
    sc->data = read_all(in);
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

/* UTF-8 -> bytes in a string pool codepage (0: ANSI, taken as 1252); '?' for what does not fit. */
static char *to_codepage(const char *s, guint cp, gsize *len)
{
    char *charset, *out;
    if (cp == 65001) {
        *len = strlen(s);
        return g_strdup(s);
    }
    charset = g_strdup_printf("CP%u", cp ? cp : 1252);
    out = g_convert_with_fallback(s, -1, charset, "UTF-8", "?", NULL, len, NULL);
    g_free(charset);
    if (!out) {
        *len = strlen(s);
        out = g_strdup(s);
    }
    return out;
}

static char *from_codepage(const char *s, gsize len, guint cp)
{
    char *charset, *out;
    if (cp == 65001)
        return g_utf8_make_valid(s, len);
    charset = g_strdup_printf("CP%u", cp ? cp : 1252);
    out = g_convert_with_fallback(s, len, "UTF-8", charset, "?", NULL, NULL, NULL);
    g_free(charset);
    return out ? out : g_utf8_make_valid(s, len);
}

/*
 * libmsi crashes on commit when a string holds characters its codepage
 * cannot store (e.g. "a\u65e5" in a 1252 database).  Like Windows' lossy
 * conversion, replace those by '?'.  s is valid UTF-8 (from to_utf8() or
 * libmsi).  Returns a new string or NULL when s can be stored as is.
 */
static char *fit_codepage(LibmsiDatabase *db, const char *s)
{
    guint cp;
    gsize len;
    char *narrow, *wide;
    const char *p;

    for (p = s; *p && !(*p & 0x80); p++)
        ;
    if (!*p || (cp = db_codepage(db)) == 65001)
        return NULL;
    narrow = to_codepage(s, cp, &len);
    wide = from_codepage(narrow, len, cp);
    g_free(narrow);
    if (strcmp(wide, s) == 0) {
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
    char *path = to_utf8(szDatabasePath);
    LibmsiDatabase *db;
    GError *err = NULL;

    *phDatabase = 0;
    db = libmsi_database_new(path, (uintptr_t)szPersist == MSIDBOPEN_TRANSACT ? LIBMSI_DB_FLAGS_TRANSACT
                                                                         : LIBMSI_DB_FLAGS_READONLY, NULL, &err);
    g_free(path);
    if (!db) {
        /* libmsi reports a missing or foreign file as NULL without an error */
        if (err)
            g_error_free(err);
        return ERROR_OPEN_FAILED;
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
    table = to_utf8(szTableName);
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
    sql = to_utf8(szQuery);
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
    /* libmsi crashes or corrupts memory when a query without markers gets
       an empty record: drop it */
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
    record_field_kind(h->obj, iField, &s);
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
    if (szValue[0])
        s = to_utf8(szValue);
    record_forget_stream(h, iField);
    ok = libmsi_record_set_string(h->obj, iField, s); /* NULL ("") -> null field */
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
    path = to_utf8(szFilePath);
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
    Handle *h;
    MSIHANDLE id;

    *phSummaryInfo = 0;
    if (!(h = handle_get(hDatabase, H_DATABASE)))
        return ERROR_INVALID_HANDLE;
    db = g_object_ref(h->obj);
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
        s = to_utf8(szValue);
        ok = libmsi_summary_info_set_string(h->obj, uiProperty, s, &err);
        g_free(s);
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
    return ERROR_SUCCESS;
}

/* ------------------------------------------------------------------ */
/* Database contents through queries (transforms)                      */

/* _Columns type bits */
#define MSITYPE_VALID     0x0100
#define MSITYPE_STRING    0x0800
#define MSITYPE_NULLABLE  0x1000
#define MSITYPE_KEY       0x2000
#define MAX_COLUMNS       32
#define COL_IS_BINARY(t)  (((t) & ~MSITYPE_NULLABLE) == (MSITYPE_STRING | MSITYPE_VALID))
#define COL_INT_BYTES(t)  (((t) & 0xff) <= 2 ? 2 : 4)

typedef struct {           /* a table as _Tables/_Columns define it */
    char *name;
    guint ncols;
    char *cols[MAX_COLUMNS];
    int types[MAX_COLUMNS];
} TableDef;

typedef struct {           /* one cell: F_NULL, F_INT (i), F_STRING (s), F_STREAM (b) */
    FieldKind kind;
    int i;
    char *s;
    GBytes *b;
} Cell;

typedef struct {
    char *key;             /* the primary key values, see row_key() */
    Cell *cells;
} Row;

static void table_def_free(gpointer p)
{
    TableDef *t = p;
    for (guint i = 0; i < MAX_COLUMNS; i++)
        g_free(t->cols[i]);
    g_free(t->name);
    g_free(t);
}

static LibmsiQuery *query_run(LibmsiDatabase *db, const char *sql, LibmsiRecord *params)
{
    GError *err = NULL;
    LibmsiQuery *q = libmsi_query_new(db, sql, &err);
    g_clear_error(&err);
    if (q && !libmsi_query_execute(q, params, &err)) {
        g_object_unref(q);
        q = NULL;
    }
    g_clear_error(&err);
    return q;
}

static LibmsiRecord *query_next(LibmsiQuery *q)
{
    GError *err = NULL;
    LibmsiRecord *rec = libmsi_query_fetch(q, &err);
    g_clear_error(&err);
    return rec;
}

static void query_done(LibmsiQuery *q)
{
    libmsi_query_close(q, NULL);
    g_object_unref(q);
}

/* Tables and their columns (name -> TableDef), and the table names in order. */
static GHashTable *read_schema(LibmsiDatabase *db, GPtrArray **order)
{
    GHashTable *defs = g_hash_table_new_full(g_str_hash, g_str_equal, NULL, table_def_free);
    LibmsiQuery *q;
    LibmsiRecord *rec;

    *order = g_ptr_array_new();
    if (!(q = query_run(db, "SELECT `Name` FROM `_Tables`", NULL)))
        goto fail;
    while ((rec = query_next(q))) {
        TableDef *t = g_new0(TableDef, 1);
        t->name = libmsi_record_get_string(rec, 1);
        g_hash_table_insert(defs, t->name, t);
        g_ptr_array_add(*order, t->name);
        g_object_unref(rec);
    }
    query_done(q);
    if (!(q = query_run(db, "SELECT `Table`, `Number`, `Name`, `Type` FROM `_Columns`", NULL)))
        goto fail;
    while ((rec = query_next(q))) {
        char *table = libmsi_record_get_string(rec, 1);
        TableDef *t = g_hash_table_lookup(defs, table);
        int n = libmsi_record_get_int(rec, 2);
        if (t && n >= 1 && n <= MAX_COLUMNS && !t->cols[n - 1]) {
            t->cols[n - 1] = libmsi_record_get_string(rec, 3);
            t->types[n - 1] = libmsi_record_get_int(rec, 4);
            t->ncols = MAX((guint)n, t->ncols);
        }
        g_free(table);
        g_object_unref(rec);
    }
    query_done(q);
    return defs;
fail:
    g_hash_table_destroy(defs);
    g_ptr_array_free(*order, TRUE);
    *order = NULL;
    return NULL;
}

/* The key columns' values, joined; identifies a row within its table. */
static char *row_key(const TableDef *t, const Cell *cells)
{
    GString *k = g_string_new(NULL);
    for (guint i = 0; i < t->ncols; i++) {
        if (!(t->types[i] & MSITYPE_KEY))
            continue;
        if (cells[i].kind == F_INT)
            g_string_append_printf(k, "%d", cells[i].i);
        else if (cells[i].kind == F_STRING)
            g_string_append(k, cells[i].s);
        g_string_append_c(k, '\x01');
    }
    return g_string_free(k, FALSE);
}

static void row_free(gpointer p)
{
    Row *row = p;
    g_free(row->key);
    for (guint i = 0; i < MAX_COLUMNS; i++) {
        g_free(row->cells[i].s);
        if (row->cells[i].b)
            g_bytes_unref(row->cells[i].b);
    }
    g_free(row->cells);
    g_free(row);
}

/*
 * Cells of a fetched row (strings and streams owned).  keys_only reads only
 * the key columns (never binary) and leaves the other cells null.
 */
static void record_cells(LibmsiRecord *rec, const TableDef *t, Cell *cells, gboolean keys_only)
{
    for (guint i = 0; i < t->ncols; i++) {
        Cell *c = &cells[i];
        GInputStream *in;
        if ((keys_only && !(t->types[i] & MSITYPE_KEY)) || libmsi_record_is_null(rec, i + 1))
            continue;
        if (COL_IS_BINARY(t->types[i])) {
            if ((in = libmsi_record_get_stream(rec, i + 1)) && (c->b = read_all(in)))
                c->kind = F_STREAM;
            if (in)
                g_object_unref(in);
        } else if (t->types[i] & MSITYPE_STRING) {
            c->kind = F_STRING;
            c->s = libmsi_record_get_string(rec, i + 1);
        } else {
            c->kind = F_INT;
            c->i = libmsi_record_get_int(rec, i + 1);
        }
    }
}

/*
 * All rows of table t (MAX_COLUMNS cells each, unused ones null; with keys_only
 * only the key cells read, see record_cells()); NULL on failure.
 */
static GPtrArray *read_rows(LibmsiDatabase *db, const TableDef *t, gboolean keys_only)
{
    char *sql = g_strdup_printf("SELECT * FROM `%s`", t->name);
    LibmsiQuery *q = query_run(db, sql, NULL);
    LibmsiRecord *rec;
    GPtrArray *rows;

    g_free(sql);
    if (!q)
        return NULL;
    rows = g_ptr_array_new_with_free_func(row_free);
    while ((rec = query_next(q))) {
        Row *row = g_new0(Row, 1);
        row->cells = g_new0(Cell, MAX_COLUMNS);
        record_cells(rec, t, row->cells, keys_only);
        row->key = row_key(t, row->cells);
        g_ptr_array_add(rows, row);
        g_object_unref(rec);
    }
    query_done(q);
    return rows;
}

static gboolean cell_equal(const Cell *a, const Cell *b)
{
    if (a->kind != b->kind)
        return FALSE;
    switch (a->kind) {
    case F_INT:    return a->i == b->i;
    case F_STRING: return strcmp(a->s, b->s) == 0;
    case F_STREAM: return g_bytes_equal(a->b, b->b);
    default:       return TRUE;
    }
}

/* ------------------------------------------------------------------ */
/* Transform files                                                     */

static const guint8 clsid_transform[16] = { 0x82, 0x10, 0x0c, 0x00, 0x00, 0x00, 0x00, 0x00,
                                             0xc0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 };

/* Stream name characters packed two to a UTF-16 unit (the MSI stream name encoding). */
static int name_code(char c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'A' && c <= 'Z') return c - 'A' + 10;
    if (c >= 'a' && c <= 'z') return c - 'a' + 36;
    if (c == '.') return 62;
    if (c == '_') return 63;
    return -1;
}

static char name_char(int x)
{
    return x < 10 ? '0' + x : x < 36 ? 'A' + x - 10 : x < 62 ? 'a' + x - 36 : x == 62 ? '.' : '_';
}

/* The storage name of a table's stream (table) or of another stream, as UTF-8. */
static char *stream_name_encode(const char *name, gboolean table)
{
    GString *out = g_string_new(NULL);
    const char *p = name;
    int a, b;

    if (table)
        g_string_append_unichar(out, 0x4840);
    while (*p) {
        if ((a = name_code(*p)) >= 0) {
            if (p[1] && (b = name_code(p[1])) >= 0) {
                g_string_append_unichar(out, 0x3800 + a + (b << 6));
                p += 2;
            } else {
                g_string_append_unichar(out, 0x4800 + a);
                p++;
            }
        } else {
            const char *next = g_utf8_next_char(p);
            g_string_append_len(out, p, next - p);
            p = next;
        }
    }
    return g_string_free(out, FALSE);
}

static char *stream_name_decode(const char *name)
{
    GString *out = g_string_new(NULL);
    for (const char *p = name; *p; p = g_utf8_next_char(p)) {
        gunichar c = g_utf8_get_char(p);
        if (c >= 0x3800 && c < 0x4800) {
            g_string_append_c(out, name_char((c - 0x3800) & 0x3f));
            g_string_append_c(out, name_char(((c - 0x3800) >> 6) & 0x3f));
        } else if (c >= 0x4800 && c < 0x4840) {
            g_string_append_c(out, name_char(c - 0x4800));
        } else {
            g_string_append_unichar(out, c);
        }
    }
    return g_string_free(out, FALSE);
}

static void put_le(GByteArray *a, guint32 v, guint bytes)
{
    for (guint i = 0; i < bytes; i++) {
        guint8 b = (guint8)(v >> (8 * i));
        g_byte_array_append(a, &b, 1);
    }
}

static guint32 get_le(const guint8 *p, guint bytes)
{
    guint32 v = 0;
    for (guint i = 0; i < bytes; i++)
        v |= (guint32)p[i] << (8 * i);
    return v;
}

/* A transform being built: string pool, one item list per table, binary cell streams. */
typedef struct {
    GHashTable *ids;        /* string -> id */
    GPtrArray *strings;     /* by id - 1 */
    GArray *refs;           /* guint, by id - 1 */
    GPtrArray *table_names; /* tables with a stream, in order */
    GHashTable *tables;     /* table name -> GArray of guint64: value | width << 32 (width 0: string id) */
    GPtrArray *blobs;       /* encoded stream name, GBytes, ... */
} Transform;

static Transform *transform_new(void)
{
    Transform *tr = g_new0(Transform, 1);
    tr->ids = g_hash_table_new(g_str_hash, g_str_equal);
    tr->strings = g_ptr_array_new_with_free_func(g_free);
    tr->refs = g_array_new(FALSE, TRUE, sizeof(guint));
    tr->table_names = g_ptr_array_new_with_free_func(g_free);
    tr->tables = g_hash_table_new_full(g_str_hash, g_str_equal, NULL, (GDestroyNotify)g_array_unref);
    tr->blobs = g_ptr_array_new();
    return tr;
}

static void transform_free(Transform *tr)
{
    for (guint i = 0; i < tr->blobs->len; i += 2) {
        g_free(g_ptr_array_index(tr->blobs, i));
        g_bytes_unref(g_ptr_array_index(tr->blobs, i + 1));
    }
    g_ptr_array_free(tr->blobs, TRUE);
    g_hash_table_destroy(tr->tables);
    g_ptr_array_free(tr->table_names, TRUE);
    g_array_free(tr->refs, TRUE);
    g_ptr_array_free(tr->strings, TRUE);
    g_hash_table_destroy(tr->ids);
    g_free(tr);
}

static GArray *transform_table(Transform *tr, const char *table)
{
    GArray *a = g_hash_table_lookup(tr->tables, table);
    if (!a) {
        char *name = g_strdup(table);
        a = g_array_new(FALSE, FALSE, sizeof(guint64));
        g_ptr_array_add(tr->table_names, name);
        g_hash_table_insert(tr->tables, name, a);
    }
    return a;
}

static void put_item(GArray *a, guint32 v, guint width)
{
    guint64 x = v | ((guint64)width << 32);
    g_array_append_val(a, x);
}

static guint32 pool_id(Transform *tr, const char *s)
{
    gpointer id;
    if (!s || !*s)
        return 0;
    if (!(id = g_hash_table_lookup(tr->ids, s))) {
        guint zero = 0;
        g_ptr_array_add(tr->strings, g_strdup(s));
        g_array_append_val(tr->refs, zero);
        id = GUINT_TO_POINTER(tr->strings->len);
        g_hash_table_insert(tr->ids, g_ptr_array_index(tr->strings, tr->strings->len - 1), id);
    }
    g_array_index(tr->refs, guint, GPOINTER_TO_UINT(id) - 1)++;
    return GPOINTER_TO_UINT(id);
}

/* The name of a binary cell's stream: "Table.Key1.Key2...". */
static char *blob_name(const TableDef *t, const Cell *cells)
{
    GString *name = g_string_new(t->name);
    for (guint k = 0; k < t->ncols; k++) {
        if (!(t->types[k] & MSITYPE_KEY))
            continue;
        if (cells[k].kind == F_INT)
            g_string_append_printf(name, ".%d", cells[k].i);
        else
            g_string_append_printf(name, ".%s", cells[k].kind == F_STRING ? cells[k].s : "");
    }
    return g_string_free(name, FALSE);
}

/*
 * One record of table t's transform stream: a 16-bit mask, then the values.
 * full: all columns (mask 1 | count << 8: the row is added, or replaced when
 * it exists); otherwise the key columns plus those in mask (mask 0: the row
 * is deleted).  Strings are pool ids, integers are offset (0 = null), and a
 * binary cell is a flag whose data is the stream "Table.Key1.Key2...".
 */
static void emit_record(Transform *tr, const TableDef *t, const Cell *cells, gboolean full, guint32 mask)
{
    GArray *a = transform_table(tr, t->name);

    put_item(a, full ? 1 | (t->ncols << 8) : mask, 2);
    for (guint i = 0; i < t->ncols; i++) {
        int type = t->types[i];
        const Cell *c = &cells[i];
        if (!full && !(type & MSITYPE_KEY) && !(mask & (1u << i)))
            continue;
        if (COL_IS_BINARY(type)) {
            put_item(a, c->kind == F_STREAM, 2);
            if (c->kind == F_STREAM) {
                char *name = blob_name(t, cells);
                g_ptr_array_add(tr->blobs, stream_name_encode(name, FALSE));
                g_ptr_array_add(tr->blobs, g_bytes_ref(c->b));
                g_free(name);
            }
        } else if (type & MSITYPE_STRING) {
            put_item(a, pool_id(tr, c->kind == F_STRING ? c->s : NULL), 0);
        } else if (COL_INT_BYTES(type) == 2) {
            put_item(a, c->kind == F_INT ? (guint32)(c->i + 0x8000) & 0xffff : 0, 2);
        } else {
            put_item(a, c->kind == F_INT ? (guint32)c->i ^ 0x80000000u : 0, 4);
        }
    }
}

/* The system tables' own columns, for their records. */
static TableDef tables_def = { "_Tables", 1, { "Name" },
    { MSITYPE_VALID | MSITYPE_STRING | MSITYPE_KEY | 64 } };
static TableDef columns_def = { "_Columns", 4, { "Table", "Number", "Name", "Type" },
    { MSITYPE_VALID | MSITYPE_STRING | MSITYPE_KEY | 64, MSITYPE_VALID | MSITYPE_KEY | 2,
      MSITYPE_VALID | MSITYPE_STRING | 64, MSITYPE_VALID | 2 } };

static void emit_table(Transform *tr, const char *table, gboolean add)
{
    Cell c = { F_STRING, 0, (char *)table, NULL };
    emit_record(tr, &tables_def, &c, add, 0);
}

/* An added column: number 0 (null) for the columns of an added table, which are numbered in order. */
static void emit_column(Transform *tr, const TableDef *t, guint index, int number)
{
    Cell c[4] = { { F_STRING, 0, t->name, NULL }, { number ? F_INT : F_NULL, number, NULL, NULL },
                  { F_STRING, 0, t->cols[index], NULL }, { F_INT, t->types[index], NULL, NULL } };
    emit_record(tr, &columns_def, c, TRUE, 0);
}

/* Records turning table ref (NULL: none) into table t, both with t's columns. */
static gboolean diff_rows(Transform *tr, LibmsiDatabase *db, LibmsiDatabase *ref,
                          const TableDef *t, const TableDef *rt)
{
    GPtrArray *rows = read_rows(db, t, FALSE), *refs = rt ? read_rows(ref, rt, FALSE) : NULL;
    GHashTable *by_key = g_hash_table_new(g_str_hash, g_str_equal);
    gboolean key0 = (t->types[0] & MSITYPE_KEY) != 0;

    if (!rows || (rt && !refs)) {
        if (rows)
            g_ptr_array_free(rows, TRUE);
        if (refs)
            g_ptr_array_free(refs, TRUE);
        g_hash_table_destroy(by_key);
        return FALSE;
    }
    for (guint i = 0; refs && i < refs->len; i++) {
        Row *row = g_ptr_array_index(refs, i);
        g_hash_table_insert(by_key, row->key, row);
    }
    for (guint i = 0; i < rows->len; i++) {
        Row *row = g_ptr_array_index(rows, i), *old = g_hash_table_lookup(by_key, row->key);
        guint32 mask = 0;
        gboolean full = FALSE;
        if (!old) {
            emit_record(tr, t, row->cells, TRUE, 0);
            continue;
        }
        g_hash_table_remove(by_key, row->key);
        for (guint c = 0; c < t->ncols; c++) {
            if ((t->types[c] & MSITYPE_KEY) || cell_equal(&row->cells[c], &old->cells[c]))
                continue;
            mask |= 1u << c;
            /* the mask word has 16 bits, bit 0 marks a full record */
            if (c >= 16 || (c == 0 && !key0))
                full = TRUE;
        }
        if (mask)
            emit_record(tr, t, row->cells, full, mask);
    }
    for (guint i = 0; refs && i < refs->len; i++) {
        Row *row = g_ptr_array_index(refs, i);
        if (g_hash_table_contains(by_key, row->key))
            emit_record(tr, t, row->cells, FALSE, 0);
    }
    g_hash_table_destroy(by_key);
    g_ptr_array_free(rows, TRUE);
    if (refs)
        g_ptr_array_free(refs, TRUE);
    return TRUE;
}

/* t has ref's columns (same names and definitions) first. */
static gboolean columns_extend(const TableDef *t, const TableDef *ref)
{
    if (ref->ncols > t->ncols)
        return FALSE;
    for (guint i = 0; i < ref->ncols; i++)
        if (!t->cols[i] || !ref->cols[i] || strcmp(t->cols[i], ref->cols[i]) || t->types[i] != ref->types[i])
            return FALSE;
    return TRUE;
}

static gboolean ole_put(GsfOutfile *of, const char *name, const void *data, gsize len)
{
    GsfOutput *o = gsf_outfile_new_child(of, name, FALSE);
    gboolean ok;
    if (!o)
        return FALSE;
    ok = len == 0 || gsf_output_write(o, len, data);
    ok = gsf_output_close(o) && ok;
    g_object_unref(o);
    return ok;
}

static GsfOutfile *ole_create(const char *path, const guint8 *clsid)
{
    GsfOutput *sink = gsf_output_stdio_new(path, NULL);
    GsfOutfile *of;
    if (!sink)
        return NULL;
    of = gsf_outfile_msole_new(sink);
    g_object_unref(sink);
    if (of && clsid)
        gsf_outfile_msole_set_class_id(GSF_OUTFILE_MSOLE(of), clsid);
    return of;
}

static gboolean ole_finish(GsfOutfile *of, gboolean ok)
{
    ok = gsf_output_close(GSF_OUTPUT(of)) && ok;
    g_object_unref(of);
    return ok;
}

/* Writes the transform: _StringPool, _StringData, the table streams and the binary cells. */
static gboolean transform_write(Transform *tr, const char *path, guint codepage)
{
    guint n = tr->strings->len, ref_bytes = n + 1 > 0xffff ? 3 : 2;
    GByteArray *pool = g_byte_array_new(), *data = g_byte_array_new();
    GsfOutfile *of = ole_create(path, clsid_transform);
    gboolean ok = of != NULL;
    char *name;

    put_le(pool, codepage | (ref_bytes == 3 ? 0x80000000u : 0), 4);
    for (guint i = 0; i < n; i++) {
        gsize len;
        char *bytes = to_codepage(g_ptr_array_index(tr->strings, i), codepage, &len);
        if (len > 0xffff) {  /* long string: a null entry holds the high word */
            put_le(pool, 0, 2);
            put_le(pool, (guint32)(len >> 16), 2);
        }
        put_le(pool, len & 0xffff, 2);
        put_le(pool, MIN(g_array_index(tr->refs, guint, i), 0xffff), 2);
        g_byte_array_append(data, (guint8 *)bytes, len);
        g_free(bytes);
    }
    if (ok) {
        ok = ole_put(of, name = stream_name_encode("_StringPool", TRUE), pool->data, pool->len);
        g_free(name);
        ok = ole_put(of, name = stream_name_encode("_StringData", TRUE), data->data, data->len) && ok;
        g_free(name);
    }
    for (guint i = 0; ok && i < tr->table_names->len; i++) {
        const char *table = g_ptr_array_index(tr->table_names, i);
        GArray *items = g_hash_table_lookup(tr->tables, table);
        GByteArray *bytes = g_byte_array_new();
        for (guint k = 0; k < items->len; k++) {
            guint64 x = g_array_index(items, guint64, k);
            guint width = (guint)(x >> 32);
            put_le(bytes, (guint32)x, width ? width : ref_bytes);
        }
        ok = ole_put(of, name = stream_name_encode(table, TRUE), bytes->data, bytes->len);
        g_free(name);
        g_byte_array_free(bytes, TRUE);
    }
    for (guint i = 0; ok && i < tr->blobs->len; i += 2) {
        gsize len;
        const void *p = g_bytes_get_data(g_ptr_array_index(tr->blobs, i + 1), &len);
        ok = ole_put(of, g_ptr_array_index(tr->blobs, i), p, len);
    }
    if (of)
        ok = ole_finish(of, ok);
    g_byte_array_free(pool, TRUE);
    g_byte_array_free(data, TRUE);
    return ok;
}

static UINT do_DatabaseGenerateTransform(MSIHANDLE hDatabase, MSIHANDLE hDatabaseReference,
                                         LPCWSTR szTransformFile, int iReserved1, int iReserved2)
{
    Handle *h = handle_get(hDatabase, H_DATABASE), *hr = handle_get(hDatabaseReference, H_DATABASE);
    GPtrArray *order = NULL, *ref_order = NULL;
    GHashTable *schema, *ref_schema;
    Transform *tr;
    char *path = NULL;
    UINT r = ERROR_SUCCESS;

    if (!h || !hr)
        return ERROR_INVALID_HANDLE;
    /* no file name: only tell whether the databases differ */
    path = to_utf8(szTransformFile);
    schema = read_schema(h->obj, &order);
    ref_schema = read_schema(hr->obj, &ref_order);
    tr = transform_new();
    if (!schema || !ref_schema)
        r = ERROR_FUNCTION_FAILED;
    /* dropped tables: their _Tables row goes (and with it their columns and rows) */
    for (guint i = 0; r == ERROR_SUCCESS && i < ref_order->len; i++) {
        const char *name = g_ptr_array_index(ref_order, i);
        if (!g_hash_table_contains(schema, name))
            emit_table(tr, name, FALSE);
    }
    for (guint i = 0; r == ERROR_SUCCESS && i < order->len; i++) {
        TableDef *t = g_hash_table_lookup(schema, g_ptr_array_index(order, i));
        TableDef *rt = g_hash_table_lookup(ref_schema, t->name);
        guint first = 0;
        if (!rt) {
            emit_table(tr, t->name, TRUE);
        } else if (!columns_extend(t, rt)) {
            /* a transform can only add columns at the end of a table */
            r = ERROR_FUNCTION_FAILED;
            break;
        } else {
            first = rt->ncols;
        }
        for (guint c = first; c < t->ncols; c++)
            emit_column(tr, t, c, rt ? (int)c + 1 : 0);
        if (!diff_rows(tr, h->obj, hr->obj, t, rt))
            r = ERROR_FUNCTION_FAILED;
    }
    if (r == ERROR_SUCCESS && g_hash_table_size(tr->tables) == 0)
        r = ERROR_NO_DATA;
    if (r == ERROR_SUCCESS && path && !transform_write(tr, path, db_codepage(h->obj)))
        r = ERROR_CREATE_FAILED;
    transform_free(tr);
    if (schema) {
        g_hash_table_destroy(schema);
        g_ptr_array_free(order, TRUE);
    }
    if (ref_schema) {
        g_hash_table_destroy(ref_schema);
        g_ptr_array_free(ref_order, TRUE);
    }
    g_free(path);
    return r;
}

static GBytes *ole_get(GsfInfile *ole, const char *name)
{
    GsfInput *in = gsf_infile_child_by_name(ole, name);
    GBytes *b = NULL;
    gsf_off_t size;
    guint8 *buf;

    if (!in)
        return NULL;
    size = gsf_input_size(in);
    buf = g_malloc(size ? size : 1);
    if (size == 0 || gsf_input_read(in, size, buf))
        b = g_bytes_new_take(buf, size);
    else
        g_free(buf);
    g_object_unref(in);
    return b;
}

/* The transform's string pool: strings by id (0: null), its codepage and string reference size. */
static GPtrArray *read_string_pool(GsfInfile *ole, guint *codepage, guint *ref_bytes)
{
    char *pool_name = stream_name_encode("_StringPool", TRUE), *data_name = stream_name_encode("_StringData", TRUE);
    GBytes *pool = ole_get(ole, pool_name), *data = ole_get(ole, data_name);
    GPtrArray *strings = NULL;
    const guint8 *p, *d;
    gsize psize, dsize, offset = 0;

    g_free(pool_name);
    g_free(data_name);
    if (!pool || !data || g_bytes_get_size(pool) < 4)
        goto done;
    p = g_bytes_get_data(pool, &psize);
    d = g_bytes_get_data(data, &dsize);
    *codepage = get_le(p, 4) & 0x7fffffff;
    *ref_bytes = (p[3] & 0x80) ? 3 : 2;
    strings = g_ptr_array_new_with_free_func(g_free);
    g_ptr_array_add(strings, NULL);
    for (gsize i = 4; i + 4 <= psize; i += 4) {
        guint32 len = get_le(p + i, 2), refs = get_le(p + i + 2, 2);
        if (len == 0 && refs != 0 && i + 8 <= psize) {  /* long string: high word first */
            i += 4;
            len = (refs << 16) | get_le(p + i, 2);
            refs = get_le(p + i + 2, 2);
        }
        if (offset + len > dsize) {
            g_ptr_array_free(strings, TRUE);
            strings = NULL;
            break;
        }
        g_ptr_array_add(strings, len || refs ? from_codepage((const char *)d + offset, len, *codepage) : NULL);
        offset += len;
    }
done:
    if (pool)
        g_bytes_unref(pool);
    if (data)
        g_bytes_unref(data);
    return strings;
}

typedef struct {            /* a table while a transform is read */
    TableDef *def;
    gboolean owned;         /* def added by the transform */
    GHashTable *keys;       /* row keys as the records leave them, read when first needed */
    guint next_column;      /* numbering of an added table's columns */
} XTable;

static void xtable_free(gpointer p)
{
    XTable *xt = p;
    if (xt->owned)
        table_def_free(xt->def);
    if (xt->keys)
        g_hash_table_destroy(xt->keys);
    g_free(xt);
}

static GHashTable *xtable_keys(LibmsiDatabase *db, XTable *xt)
{
    GPtrArray *rows;
    if (xt->keys)
        return xt->keys;
    xt->keys = g_hash_table_new_full(g_str_hash, g_str_equal, g_free, NULL);
    if (!xt->owned && (rows = read_rows(db, xt->def, TRUE))) {
        for (guint i = 0; i < rows->len; i++)
            g_hash_table_add(xt->keys, g_strdup(((Row *)g_ptr_array_index(rows, i))->key));
        g_ptr_array_free(rows, TRUE);
    }
    return xt->keys;
}

typedef enum { OP_DROP, OP_CREATE, OP_ADD_COLUMN, OP_ROW } OpKind;

typedef struct {            /* one change of a transform, checked, to be applied */
    OpKind kind;
    char *table;
    guint column;           /* OP_ADD_COLUMN: its index */
    guint32 mask;           /* OP_ROW: the record's mask (0 delete, bit 0 full row, else columns) */
    gboolean exists;        /* OP_ROW: the row is there when the record comes */
    Cell *cells;            /* OP_ROW: strings borrowed from the pool, streams owned */
} Op;

static void op_free(gpointer p)
{
    Op *op = p;
    for (guint i = 0; op->cells && i < MAX_COLUMNS; i++)
        if (op->cells[i].b)
            g_bytes_unref(op->cells[i].b);
    g_free(op->cells);
    g_free(op->table);
    g_free(op);
}

static Op *op_new(GPtrArray *ops, OpKind kind, const char *table)
{
    Op *op = g_new0(Op, 1);
    op->kind = kind;
    op->table = g_strdup(table);
    g_ptr_array_add(ops, op);
    return op;
}

/*
 * Reads one table stream of the transform record by record into ops,
 * keeping the tables and row keys as the records leave them; FALSE when a
 * record meets an error condition (a missing row or table to change or
 * drop, an existing one to add) or the stream does not parse.
 */
static gboolean read_table_stream(LibmsiDatabase *db, GsfInfile *ole, GHashTable *tables, const char *name,
                                  GBytes *stream, GPtrArray *strings, guint ref_bytes, GPtrArray *ops)
{
    gboolean is_tables = strcmp(name, "_Tables") == 0, is_columns = strcmp(name, "_Columns") == 0;
    XTable *xt = is_tables || is_columns ? NULL : g_hash_table_lookup(tables, name);
    const TableDef *t = is_tables ? &tables_def : is_columns ? &columns_def : xt ? xt->def : NULL;
    gsize size, n = 0;
    const guint8 *p = g_bytes_get_data(stream, &size);

    if (!t)
        return FALSE;               /* rows for a table that does not exist */
    while (n + 2 <= size) {
        guint32 mask = get_le(p + n, 2);
        guint count = (mask & 1) ? mask >> 8 : t->ncols;
        Cell *cells = g_new0(Cell, MAX_COLUMNS);
        GHashTable *keys;
        gboolean exists, ok = count <= t->ncols;
        char *key = NULL;
        Op *op;

        n += 2;
        for (guint i = 0; ok && i < count; i++) {
            int type = t->types[i];
            guint width = COL_IS_BINARY(type) ? 2 : (type & MSITYPE_STRING) ? ref_bytes : COL_INT_BYTES(type);
            guint32 v;
            if (!(mask & 1) && !(type & MSITYPE_KEY) && !(mask & (1u << i)))
                continue;
            if (n + width > size) {
                ok = FALSE;
                break;
            }
            v = get_le(p + n, width);
            n += width;
            if (!v)
                continue;
            if (COL_IS_BINARY(type)) {
                cells[i].kind = F_STREAM;   /* data below, once the keys are known */
            } else if (type & MSITYPE_STRING) {
                ok = v < strings->len;
                cells[i].kind = F_STRING;
                cells[i].s = ok ? g_ptr_array_index(strings, v) : NULL;
            } else {
                cells[i].kind = F_INT;
                cells[i].i = width == 2 ? (int)v - 0x8000 : (int)(v ^ 0x80000000u);
            }
        }
        /* a binary cell's data is the stream "Table.Key1.Key2..." */
        for (guint i = 0; ok && i < count; i++) {
            char *stname, *enc;
            if (cells[i].kind != F_STREAM)
                continue;
            stname = blob_name(t, cells);
            enc = stream_name_encode(stname, FALSE);
            ok = (cells[i].b = ole_get(ole, enc)) != NULL;
            g_free(enc);
            g_free(stname);
        }
        if (ok && is_tables) {
            ok = cells[0].kind == F_STRING;
            exists = ok && g_hash_table_contains(tables, cells[0].s);
            ok = ok && (mask ? !exists : exists);
            if (ok && !mask) {
                op_new(ops, OP_DROP, cells[0].s);
                g_hash_table_remove(tables, cells[0].s);
            } else if (ok) {
                XTable *added = g_new0(XTable, 1);
                added->def = g_new0(TableDef, 1);
                added->def->name = g_strdup(cells[0].s);
                added->owned = TRUE;
                g_hash_table_insert(tables, added->def->name, added);
                op_new(ops, OP_CREATE, cells[0].s);
            }
        } else if (ok && is_columns) {
            XTable *owner = cells[0].kind == F_STRING ? g_hash_table_lookup(tables, cells[0].s) : NULL;
            /* column rows of dropped tables go with their table */
            if (mask && owner) {
                /* an added table's columns come without numbers, in order */
                int number = cells[1].kind == F_INT ? cells[1].i : (int)++owner->next_column;
                ok = number >= 1 && number <= MAX_COLUMNS && cells[2].kind == F_STRING &&
                     (owner->owned || (guint)number > owner->def->ncols);
                if (ok) {
                    g_free(owner->def->cols[number - 1]);
                    owner->def->cols[number - 1] = g_strdup(cells[2].s);
                    owner->def->types[number - 1] = cells[3].kind == F_INT ? cells[3].i : 0;
                    owner->def->ncols = MAX(owner->def->ncols, (guint)number);
                    if (!owner->owned)
                        op_new(ops, OP_ADD_COLUMN, owner->def->name)->column = number - 1;
                }
            }
        } else if (ok) {
            keys = xtable_keys(db, xt);
            key = row_key(t, cells);
            exists = g_hash_table_contains(keys, key);
            ok = (mask & 1) ? !exists : exists;
            if (ok) {
                op = op_new(ops, OP_ROW, t->name);
                op->mask = mask;
                op->exists = exists;
                op->cells = cells;
                cells = NULL;
                if (!mask)
                    g_hash_table_remove(keys, key);
                else if (mask & 1)
                    g_hash_table_add(keys, g_strdup(key));
            }
            g_free(key);
        }
        if (cells) {
            for (guint i = 0; i < MAX_COLUMNS; i++)
                if (cells[i].b)
                    g_bytes_unref(cells[i].b);
            g_free(cells);
        }
        if (!ok)
            return FALSE;
    }
    return n == size;
}

/* SQL column definition of a _Columns type. */
static void column_sql(GString *s, const char *name, int type)
{
    g_string_append_printf(s, "`%s` ", name);
    if (COL_IS_BINARY(type))
        g_string_append(s, "OBJECT");
    else if (type & MSITYPE_STRING)
        g_string_append_printf(s, "CHAR(%d)", type & 0xff);
    else
        g_string_append(s, COL_INT_BYTES(type) == 2 ? "SHORT" : "LONG");
    if (!(type & MSITYPE_NULLABLE))
        g_string_append(s, " NOT NULL");
    if (type & 0x0200)
        g_string_append(s, " LOCALIZABLE");
}

static gboolean run_sql(LibmsiDatabase *db, const char *sql, LibmsiRecord *params)
{
    LibmsiQuery *q = query_run(db, sql, params);
    if (q)
        query_done(q);
    return q != NULL;
}

static void record_set_cell(LibmsiRecord *rec, guint field, const Cell *c)
{
    GInputStream *in;
    switch (c->kind) {
    case F_INT:
        libmsi_record_set_int(rec, field, c->i);
        break;
    case F_STRING:
        libmsi_record_set_string(rec, field, c->s);
        break;
    case F_STREAM:
        in = g_memory_input_stream_new_from_bytes(c->b);
        libmsi_record_set_stream(rec, field, in, g_bytes_get_size(c->b), NULL, NULL);
        g_object_unref(in);
        break;
    default:
        break;
    }
}

/* Inserts one whole row. */
static gboolean insert_row(LibmsiDatabase *db, const TableDef *t, const Cell *const *cells)
{
    GString *sql = g_string_new(NULL), *vals = g_string_new(NULL);
    LibmsiRecord *params = libmsi_record_new(t->ncols);
    gboolean ok;

    g_string_printf(sql, "INSERT INTO `%s` (", t->name);
    for (guint i = 0; i < t->ncols; i++) {
        g_string_append_printf(sql, "%s`%s`", i ? ", " : "", t->cols[i]);
        g_string_append(vals, i ? ", ?" : "?");
        record_set_cell(params, i + 1, cells[i]);
    }
    g_string_append_printf(sql, ") VALUES (%s)", vals->str);
    ok = run_sql(db, sql->str, params);
    g_object_unref(params);
    g_string_free(sql, TRUE);
    g_string_free(vals, TRUE);
    return ok;
}

/* Creates table t as its _Columns types define it. */
static gboolean create_table(LibmsiDatabase *db, const TableDef *t)
{
    GString *sql = g_string_new(NULL);
    gboolean ok = t->ncols > 0;
    guint nkeys = 0;

    g_string_printf(sql, "CREATE TABLE `%s` (", t->name);
    for (guint i = 0; ok && i < t->ncols; i++) {
        if (!(ok = t->cols[i] != NULL))
            break;
        if (i)
            g_string_append(sql, ", ");
        column_sql(sql, t->cols[i], t->types[i]);
    }
    g_string_append(sql, " PRIMARY KEY ");
    for (guint i = 0; ok && i < t->ncols; i++)
        if (t->types[i] & MSITYPE_KEY)
            g_string_append_printf(sql, "%s`%s`", nkeys++ ? ", " : "", t->cols[i]);
    g_string_append(sql, ")");
    ok = ok && nkeys > 0 && run_sql(db, sql->str, NULL);
    g_string_free(sql, TRUE);
    return ok;
}

/* Applies one row record: delete, insert, update, or (full rows, binary cells cleared) replace. */
static gboolean apply_row(LibmsiDatabase *db, const TableDef *t, const Op *op)
{
    GString *where = g_string_new(NULL), *sql = g_string_new(NULL);
    const Cell *use[MAX_COLUMNS];
    Cell cur[MAX_COLUMNS] = { { 0 } };
    LibmsiRecord *params, *rec;
    LibmsiQuery *q;
    gboolean ok = TRUE, replace = (op->mask & 1) != 0;
    guint nkeys = 0, nset = 0, field = 1;

    for (guint i = 0; i < t->ncols; i++) {
        use[i] = &op->cells[i];
        if (t->types[i] & MSITYPE_KEY)
            g_string_append_printf(where, "%s`%s` = ?", nkeys++ ? " AND " : "", t->cols[i]);
        else if ((op->mask & (1u << i)) && COL_IS_BINARY(t->types[i]) && op->cells[i].kind == F_NULL)
            replace = TRUE;     /* UPDATE cannot clear a stream */
    }
    if (!op->mask || (op->exists && replace)) {
        params = libmsi_record_new(nkeys);
        for (guint i = 0; i < t->ncols; i++)
            if (t->types[i] & MSITYPE_KEY)
                record_set_cell(params, field++, &op->cells[i]);
        if (op->mask && !(op->mask & 1)) {
            /* the columns the record leaves out keep their values */
            g_string_printf(sql, "SELECT * FROM `%s` WHERE %s", t->name, where->str);
            if ((q = query_run(db, sql->str, params))) {
                if ((rec = query_next(q))) {
                    record_cells(rec, t, cur, FALSE);
                    g_object_unref(rec);
                }
                query_done(q);
            }
            for (guint i = 0; i < t->ncols; i++)
                if (!(t->types[i] & MSITYPE_KEY) && !(op->mask & (1u << i)))
                    use[i] = &cur[i];
        }
        g_string_printf(sql, "DELETE FROM `%s` WHERE %s", t->name, where->str);
        ok = run_sql(db, sql->str, params);
        g_object_unref(params);
        if (!op->mask || !ok)
            goto done;
        /* libmsi keeps a deleted row's streams, which a null cell would find again */
        for (guint i = 0; i < t->ncols; i++) {
            if (COL_IS_BINARY(t->types[i]) && use[i]->kind == F_NULL) {
                char *name = blob_name(t, op->cells);
                params = libmsi_record_new(1);
                libmsi_record_set_string(params, 1, name);
                run_sql(db, "DELETE FROM `_Streams` WHERE `Name` = ?", params);
                g_object_unref(params);
                g_free(name);
                break;
            }
        }
    } else if (op->exists) {
        /* update the record's columns */
        g_string_printf(sql, "UPDATE `%s` SET ", t->name);
        for (guint i = 0; i < t->ncols; i++)
            if (!(t->types[i] & MSITYPE_KEY) && (op->mask & (1u << i)))
                g_string_append_printf(sql, "%s`%s` = ?", nset++ ? ", " : "", t->cols[i]);
        g_string_append_printf(sql, " WHERE %s", where->str);
        params = libmsi_record_new(nset + nkeys);
        for (guint pass = 0; pass < 2; pass++)
            for (guint i = 0; i < t->ncols; i++)
                if (pass == 0 ? !(t->types[i] & MSITYPE_KEY) && (op->mask & (1u << i))
                              : (t->types[i] & MSITYPE_KEY) != 0)
                    record_set_cell(params, field++, &op->cells[i]);
        ok = nset == 0 || run_sql(db, sql->str, params);
        g_object_unref(params);
        goto done;
    }
    ok = insert_row(db, t, use);
done:
    for (guint i = 0; i < MAX_COLUMNS; i++) {
        g_free(cur[i].s);
        if (cur[i].b)
            g_bytes_unref(cur[i].b);
    }
    g_string_free(where, TRUE);
    g_string_free(sql, TRUE);
    return ok;
}

static gboolean apply_op(LibmsiDatabase *db, GHashTable *tables, const Op *op)
{
    XTable *xt = g_hash_table_lookup(tables, op->table);
    GString *sql = g_string_new(NULL);
    gboolean ok = TRUE;

    switch (op->kind) {
    case OP_DROP:
        g_string_printf(sql, "DROP TABLE `%s`", op->table);
        ok = run_sql(db, sql->str, NULL);
        break;
    case OP_CREATE:
        ok = xt && create_table(db, xt->def);
        break;
    case OP_ADD_COLUMN:
        g_string_printf(sql, "ALTER TABLE `%s` ADD ", op->table);
        if ((ok = xt != NULL)) {
            column_sql(sql, xt->def->cols[op->column], xt->def->types[op->column]);
            ok = run_sql(db, sql->str, NULL);
        }
        break;
    case OP_ROW:
        ok = xt && apply_row(db, xt->def, op);
        break;
    }
    g_string_free(sql, TRUE);
    return ok;
}

/*
 * Reads the whole transform (string pool, then _Tables, _Columns and the
 * other table streams) and checks it against the database under the error
 * conditions; only when all of it fits are the changes made, with SQL.
 * (libmsi's own libmsi_database_apply_transform misreads the table stream
 * names and applies nothing.)
 */
static UINT apply_transform(LibmsiDatabase *db, GsfInfile *ole)
{
    guint codepage = 0, ref_bytes = 2, db_cp = db_codepage(db);
    GPtrArray *strings = read_string_pool(ole, &codepage, &ref_bytes), *order = NULL, *names, *ops;
    GHashTable *schema = NULL, *tables;
    gboolean ok = strings != NULL;
    int count = gsf_infile_num_children(ole);

    if (ok && codepage && db_cp && codepage != db_cp)
        ok = FALSE;
    if (ok && !(schema = read_schema(db, &order)))
        ok = FALSE;
    tables = g_hash_table_new_full(g_str_hash, g_str_equal, NULL, xtable_free);
    for (guint i = 0; ok && i < order->len; i++) {
        XTable *xt = g_new0(XTable, 1);
        xt->def = g_hash_table_lookup(schema, g_ptr_array_index(order, i));
        g_hash_table_insert(tables, xt->def->name, xt);
    }
    names = g_ptr_array_new_with_free_func(g_free);
    for (int i = 0; ok && i < count; i++) {
        const char *enc = gsf_infile_name_by_index(ole, i);
        char *name;
        if (!enc || g_utf8_get_char(enc) != 0x4840)
            continue;
        name = stream_name_decode(g_utf8_next_char(enc));
        if (!strcmp(name, "_StringPool") || !strcmp(name, "_StringData"))
            g_free(name);
        else if (!strcmp(name, "_Tables"))
            g_ptr_array_insert(names, 0, name);
        else if (!strcmp(name, "_Columns"))
            g_ptr_array_insert(names, names->len && !strcmp(g_ptr_array_index(names, 0), "_Tables") ? 1 : 0, name);
        else
            g_ptr_array_add(names, name);
    }
    ops = g_ptr_array_new_with_free_func(op_free);
    for (guint i = 0; ok && i < names->len; i++) {
        const char *name = g_ptr_array_index(names, i);
        char *enc = stream_name_encode(name, TRUE);
        GBytes *stream = ole_get(ole, enc);
        g_free(enc);
        ok = stream && read_table_stream(db, ole, tables, name, stream, strings, ref_bytes, ops);
        if (stream)
            g_bytes_unref(stream);
    }
    for (guint i = 0; ok && i < ops->len; i++)
        ok = apply_op(db, tables, g_ptr_array_index(ops, i));
    g_ptr_array_free(ops, TRUE);
    g_ptr_array_free(names, TRUE);
    g_hash_table_destroy(tables);
    if (schema) {
        g_hash_table_destroy(schema);
        g_ptr_array_free(order, TRUE);
    }
    if (strings)
        g_ptr_array_free(strings, TRUE);
    return ok ? ERROR_SUCCESS : ERROR_INSTALL_TRANSFORM_FAILURE;
}

static UINT do_DatabaseApplyTransform(MSIHANDLE hDatabase, LPCWSTR szTransformFile, int iErrorConditions)
{
    Handle *h = handle_get(hDatabase, H_DATABASE);
    GsfInput *in;
    GsfInfile *ole;
    guint8 clsid[16];
    char *path;
    UINT r = ERROR_INSTALL_TRANSFORM_FAILURE;

    if (!h)
        return ERROR_INVALID_HANDLE;
    path = to_utf8(szTransformFile);
    in = gsf_input_stdio_new(path, NULL);
    g_free(path);
    if (!in)
        return ERROR_OPEN_FAILED;
    ole = gsf_infile_msole_new(in, NULL);
    g_object_unref(in);
    if (ole && gsf_infile_msole_get_class_id(GSF_INFILE_MSOLE(ole), clsid) && !memcmp(clsid, clsid_transform, 16))
        r = apply_transform(h->obj, ole);
    if (ole)
        g_object_unref(ole);
    return r;
}

/* ------------------------------------------------------------------ */
/* Transform summary information                                       */

static const guint8 fmtid_summary[16] = { 0xe0, 0x85, 0x9f, 0xf2, 0xf9, 0x4f, 0x68, 0x10,
                                           0xab, 0x91, 0x08, 0x00, 0x2b, 0x27, 0xb3, 0xd9 };

typedef struct { guint pid, vt; int i; guint64 ft; const char *s; } SumProp;

/* A one-section property set stream (FMTID_SummaryInformation) holding props, sorted by id. */
static GByteArray *suminfo_stream(const SumProp *props, guint n, guint codepage)
{
    GByteArray *out = g_byte_array_new(), *vals = g_byte_array_new();
    guint32 offsets[PID_MAX + 1];
    guint head = 8 + 8 * n;

    for (guint k = 0; k < n; k++) {
        const SumProp *p = &props[k];
        offsets[k] = head + vals->len;
        put_le(vals, p->vt, 4);
        if (p->vt == VT_I2) {
            put_le(vals, (guint16)p->i, 2);
            put_le(vals, 0, 2);
        } else if (p->vt == VT_I4) {
            put_le(vals, (guint32)p->i, 4);
        } else if (p->vt == VT_FILETIME) {
            put_le(vals, (guint32)p->ft, 4);
            put_le(vals, (guint32)(p->ft >> 32), 4);
        } else {
            gsize len;
            char *bytes = to_codepage(p->s, codepage, &len);
            put_le(vals, len + 1, 4);
            g_byte_array_append(vals, (guint8 *)bytes, len);
            put_le(vals, 0, 1);
            while (vals->len % 4)
                put_le(vals, 0, 1);
            g_free(bytes);
        }
    }
    put_le(out, 0xfffe, 2);                  /* byte order */
    put_le(out, 0, 2);                       /* format version */
    put_le(out, 0x00020006, 4);              /* system identifier */
    for (guint k = 0; k < 16; k++)           /* CLSID */
        put_le(out, 0, 1);
    put_le(out, 1, 4);                       /* one property set */
    g_byte_array_append(out, fmtid_summary, 16);
    put_le(out, 48, 4);                      /* its offset */
    put_le(out, head + vals->len, 4);        /* section size */
    put_le(out, n, 4);
    for (guint k = 0; k < n; k++) {
        put_le(out, props[k].pid, 4);
        put_le(out, offsets[k], 4);
    }
    g_byte_array_append(out, vals->data, vals->len);
    g_byte_array_free(vals, TRUE);
    return out;
}

/* A Property table value, "" when there is none. */
static char *property_value(LibmsiDatabase *db, const char *name)
{
    LibmsiRecord *params = libmsi_record_new(1), *rec;
    LibmsiQuery *q;
    char *value = NULL;

    libmsi_record_set_string(params, 1, name);
    if ((q = query_run(db, "SELECT `Value` FROM `Property` WHERE `Property` = ?", params))) {
        if ((rec = query_next(q))) {
            value = libmsi_record_get_string(rec, 1);
            g_object_unref(rec);
        }
        query_done(q);
    }
    g_object_unref(params);
    return value ? value : g_strdup("");
}

static const char *suminfo_string(LibmsiSummaryInfo *si, guint pid)
{
    const char *s = NULL;
    if (si && libmsi_summary_info_get_property_type(si, pid, NULL) == LIBMSI_PROPERTY_TYPE_STRING)
        s = libmsi_summary_info_get_string(si, pid, NULL);
    return s ? s : "";
}

static int suminfo_int(LibmsiSummaryInfo *si, guint pid, int fallback)
{
    if (si && libmsi_summary_info_get_property_type(si, pid, NULL) == LIBMSI_PROPERTY_TYPE_INT)
        return libmsi_summary_info_get_int(si, pid, NULL);
    return fallback;
}

/* Copies the storage in (streams and sub-storages) to out, leaving out the child named skip. */
static gboolean ole_copy(GsfInfile *in, GsfOutfile *out, const char *skip)
{
    gboolean ok = TRUE;
    int count = gsf_infile_num_children(in);

    for (int i = 0; ok && i < count; i++) {
        const char *name = gsf_infile_name_by_index(in, i);
        GsfInput *child = gsf_infile_child_by_index(in, i);
        GsfOutput *o;
        guint8 clsid[16];

        if (!child)
            return FALSE;
        if (skip && !strcmp(name, skip)) {
            g_object_unref(child);
            continue;
        }
        if (GSF_IS_INFILE(child) && gsf_infile_num_children(GSF_INFILE(child)) >= 0) {
            o = gsf_outfile_new_child(out, name, TRUE);
            if (o && gsf_infile_msole_get_class_id(GSF_INFILE_MSOLE(child), clsid))
                gsf_outfile_msole_set_class_id(GSF_OUTFILE_MSOLE(o), clsid);
            ok = o && ole_copy(GSF_INFILE(child), GSF_OUTFILE(o), NULL);
        } else {
            o = gsf_outfile_new_child(out, name, FALSE);
            ok = o && gsf_input_copy(child, o);
        }
        if (o) {
            ok = gsf_output_close(o) && ok;
            g_object_unref(o);
        }
        g_object_unref(child);
    }
    return ok;
}

/*
 * The transform summary properties (as documented for transforms): title
 * "Transform", the original's subject, template = the original's
 * platform;language, last saved by = the new one's, revision number =
 * "{orig ProductCode}orig ProductVersion;{new ProductCode}new ProductVersion;{UpgradeCode}",
 * page count = the greater of the two, character count = validation flags
 * (high word) and error conditions (low word), security 4.
 */
static UINT do_CreateTransformSummaryInfo(MSIHANDLE hDatabase, MSIHANDLE hDatabaseReference,
                                          LPCWSTR szTransformFile, int iErrorConditions, int iValidation)
{
    Handle *h = handle_get(hDatabase, H_DATABASE), *hr = handle_get(hDatabaseReference, H_DATABASE);
    LibmsiSummaryInfo *si, *ref_si;
    char *path, *data = NULL, *revision, *comments, *values[6];
    gsize len;
    GsfInput *in = NULL;
    GsfInfile *ole = NULL;
    GsfOutfile *of;
    guint8 clsid[16];
    guint64 now = (guint64)g_get_real_time() * 10 + G_GUINT64_CONSTANT(116444736000000000);
    guint codepage;
    GByteArray *stream;
    UINT r = ERROR_SUCCESS;

    if (!h || !hr)
        return ERROR_INVALID_HANDLE;
    path = to_utf8(szTransformFile);
    if (!g_file_get_contents(path, &data, &len, NULL)) {
        g_free(path);
        return ERROR_OPEN_FAILED;
    }
    in = gsf_input_memory_new((const guint8 *)data, len, FALSE);
    if (!(ole = gsf_infile_msole_new(in, NULL)) ||
        !gsf_infile_msole_get_class_id(GSF_INFILE_MSOLE(ole), clsid) || memcmp(clsid, clsid_transform, 16)) {
        r = ERROR_INSTALL_TRANSFORM_FAILURE;
        goto done;
    }
    si = libmsi_summary_info_new(h->obj, 0, NULL);
    ref_si = libmsi_summary_info_new(hr->obj, 0, NULL);
    values[0] = property_value(hr->obj, "ProductCode");
    values[1] = property_value(hr->obj, "ProductVersion");
    values[2] = property_value(h->obj, "ProductCode");
    values[3] = property_value(h->obj, "ProductVersion");
    values[4] = property_value(hr->obj, "UpgradeCode");
    values[5] = property_value(h->obj, "ProductName");
    if (!*values[4]) {
        g_free(values[4]);
        values[4] = property_value(h->obj, "UpgradeCode");
    }
    revision = g_strdup_printf("%s%s;%s%s;%s", values[0], values[1], values[2], values[3], values[4]);
    comments = g_strdup_printf("This transform contains the logic and data required to install %s.", values[5]);
    codepage = (guint)suminfo_int(ref_si, PID_CODEPAGE, suminfo_int(si, PID_CODEPAGE, 1252)) & 0xffff;
    {
        SumProp props[] = {
            { PID_CODEPAGE, VT_I2, (int)codepage, 0, NULL },
            { 2,  VT_LPSTR, 0, 0, "Transform" },
            { 3,  VT_LPSTR, 0, 0, suminfo_string(ref_si, 3) },
            { 4,  VT_LPSTR, 0, 0, suminfo_string(si, 4) },
            { 5,  VT_LPSTR, 0, 0, suminfo_string(si, 5) },
            { 6,  VT_LPSTR, 0, 0, comments },
            { 7,  VT_LPSTR, 0, 0, suminfo_string(ref_si, 7) },
            { 8,  VT_LPSTR, 0, 0, suminfo_string(si, 7) },
            { 9,  VT_LPSTR, 0, 0, revision },
            { 12, VT_FILETIME, 0, now, NULL },
            { 13, VT_FILETIME, 0, now, NULL },
            { 14, VT_I4, MAX(suminfo_int(si, 14, 0), suminfo_int(ref_si, 14, 0)), 0, NULL },
            { 16, VT_I4, (int)(((guint32)iValidation << 16) | ((guint32)iErrorConditions & 0xffff)), 0, NULL },
            { 18, VT_LPSTR, 0, 0, suminfo_string(si, 18) },
            { 19, VT_I4, 4, 0, NULL },
        };
        stream = suminfo_stream(props, G_N_ELEMENTS(props), codepage);
    }
    /* rewrite the file: its streams, then the new summary information */
    if (!(of = ole_create(path, clsid)) ||
        !ole_finish(of, ole_copy(ole, of, "\005SummaryInformation") &&
                        ole_put(of, "\005SummaryInformation", stream->data, stream->len)))
        r = ERROR_FUNCTION_FAILED;
    g_byte_array_free(stream, TRUE);
    g_free(revision);
    g_free(comments);
    for (guint i = 0; i < G_N_ELEMENTS(values); i++)
        g_free(values[i]);
    if (si)
        g_object_unref(si);
    if (ref_si)
        g_object_unref(ref_si);
done:
    if (ole)
        g_object_unref(ole);
    g_object_unref(in);
    g_free(data);
    g_free(path);
    return r;
}

/* ------------------------------------------------------------------ */
/* Merge                                                               */

/*
 * Merges the rows (and tables) of merge into db.  Both must define their
 * common tables alike (else ERROR_DATATYPE_MISMATCH and nothing changes);
 * a row whose key exists with other data is a conflict: the merge answers
 * ERROR_FUNCTION_FAILED.  Streams outside tables are not copied.
 * (libmsi_database_merge of libmsi 0.101 crashes on conflicts without a
 * table name.)
 */
static UINT do_DatabaseMerge(MSIHANDLE hDatabase, MSIHANDLE hDatabaseMerge, LPCWSTR szTableName)
{
    Handle *h = handle_get(hDatabase, H_DATABASE), *m = handle_get(hDatabaseMerge, H_DATABASE);
    GPtrArray *order = NULL, *merge_order = NULL;
    GHashTable *schema, *merge_schema;
    guint conflicts = 0;        /* tables with conflicts */
    UINT r = ERROR_SUCCESS;

    if (!h || !m)
        return ERROR_INVALID_HANDLE;
    schema = read_schema(h->obj, &order);
    merge_schema = read_schema(m->obj, &merge_order);
    if (!schema || !merge_schema)
        r = ERROR_FUNCTION_FAILED;
    for (guint i = 0; r == ERROR_SUCCESS && i < merge_order->len; i++) {
        TableDef *mt = g_hash_table_lookup(merge_schema, g_ptr_array_index(merge_order, i));
        TableDef *t = g_hash_table_lookup(schema, mt->name);
        if (t && (t->ncols != mt->ncols || !columns_extend(t, mt)))
            r = ERROR_DATATYPE_MISMATCH;
    }
    for (guint i = 0; r == ERROR_SUCCESS && i < merge_order->len; i++) {
        TableDef *mt = g_hash_table_lookup(merge_schema, g_ptr_array_index(merge_order, i));
        TableDef *t = g_hash_table_lookup(schema, mt->name);
        GPtrArray *rows = read_rows(m->obj, mt, FALSE), *have = t ? read_rows(h->obj, t, FALSE) : NULL;
        GHashTable *by_key = g_hash_table_new(g_str_hash, g_str_equal);
        int count = 0;

        if (!rows || (t && !have) || (!t && !create_table(h->obj, mt)))
            r = ERROR_FUNCTION_FAILED;
        for (guint k = 0; have && k < have->len; k++) {
            Row *row = g_ptr_array_index(have, k);
            g_hash_table_insert(by_key, row->key, row);
        }
        for (guint k = 0; r == ERROR_SUCCESS && k < rows->len; k++) {
            Row *row = g_ptr_array_index(rows, k), *old = g_hash_table_lookup(by_key, row->key);
            const Cell *cells[MAX_COLUMNS];
            gboolean same = TRUE;
            for (guint c = 0; c < mt->ncols; c++) {
                cells[c] = &row->cells[c];
                if (old && !cell_equal(&row->cells[c], &old->cells[c]))
                    same = FALSE;
            }
            if (!old && !insert_row(h->obj, mt, cells))
                r = ERROR_FUNCTION_FAILED;
            else if (!same)
                count++;
        }
        if (count)
            conflicts++;
        g_hash_table_destroy(by_key);
        if (rows)
            g_ptr_array_free(rows, TRUE);
        if (have)
            g_ptr_array_free(have, TRUE);
    }
    if (r == ERROR_SUCCESS && conflicts)
        r = ERROR_FUNCTION_FAILED;
    if (schema) {
        g_hash_table_destroy(schema);
        g_ptr_array_free(order, TRUE);
    }
    if (merge_schema) {
        g_hash_table_destroy(merge_schema);
        g_ptr_array_free(merge_order, TRUE);
    }
    return r;
}

/* ------------------------------------------------------------------ */
/* Files                                                               */

/* The file offset of a relative virtual address, from the section table. */
static gboolean pe_offset(const guint8 *f, gsize size, gsize sections, guint count, guint32 rva, gsize *off)
{
    for (guint i = 0; i < count && sections + 40 * (i + 1) <= size; i++) {
        const guint8 *s = f + sections + 40 * i;
        guint32 vsize = get_le(s + 8, 4), va = get_le(s + 12, 4), raw = get_le(s + 16, 4), ptr = get_le(s + 20, 4);
        if (rva >= va && rva < va + MAX(vsize, raw)) {
            *off = (gsize)rva - va + ptr;
            return *off < size;
        }
    }
    return FALSE;
}

static gboolean utf16_key_is(const guint8 *p, gsize avail, const char *key)
{
    gsize i = 0;
    for (; key[i]; i++)
        if (2 * i + 2 > avail || get_le(p + 2 * i, 2) != (guchar)key[i])
            return FALSE;
    return 2 * i + 2 <= avail && get_le(p + 2 * i, 2) == 0;
}

/*
 * A version resource block (wLength, wValueLength, wType, key, value,
 * children): where its value and its children are.
 */
static gboolean ver_block(const guint8 *p, gsize avail, const char *key, const guint8 **value,
                          gsize *value_len, const guint8 **children, gsize *children_len, gsize *len)
{
    gsize at = 6, vlen;
    if (avail < 6 || (*len = get_le(p, 2)) < 6 || *len > avail)
        return FALSE;
    vlen = get_le(p + 2, 2) * (get_le(p + 4, 2) == 1 ? 2 : 1);
    if (key && !utf16_key_is(p + 6, *len - 6, key))
        return FALSE;
    while (at + 2 <= *len && get_le(p + at, 2))
        at += 2;
    at = (at + 2 + 3) & ~(gsize)3;
    if (at > *len)
        at = *len;
    *value = p + at;
    *value_len = MIN(vlen, *len - at);
    at = (at + vlen + 3) & ~(gsize)3;
    *children = p + MIN(at, *len);
    *children_len = *len - MIN(at, *len);
    return TRUE;
}

/* The first language of VarFileInfo\Translation, -1 if none. */
static int ver_language(const guint8 *p, gsize len)
{
    while (len >= 6) {
        const guint8 *value, *children, *vp, *vc;
        gsize vlen, clen, blen, vvlen, vclen, vblen;
        if (!ver_block(p, len, NULL, &value, &vlen, &children, &clen, &blen))
            break;
        if (ver_block(p, blen, "VarFileInfo", &value, &vlen, &children, &clen, &blen)) {
            while (clen >= 6 && ver_block(children, clen, NULL, &vp, &vvlen, &vc, &vclen, &vblen)) {
                if (ver_block(children, vblen, "Translation", &vp, &vvlen, &vc, &vclen, &vblen) && vvlen >= 4)
                    return (int)get_le(vp, 2);
                vblen = (vblen + 3) & ~(gsize)3;
                if (vblen >= clen)
                    break;
                children += vblen;
                clen -= vblen;
            }
        }
        blen = (blen + 3) & ~(gsize)3;
        if (blen >= len)
            break;
        p += blen;
        len -= blen;
    }
    return -1;
}

/*
 * The version resource of a PE file: file version "a.b.c.d" from its
 * VS_FIXEDFILEINFO and the first translation's language, or FALSE.
 */
static gboolean pe_version(const guint8 *f, gsize size, char **version, int *language)
{
    gsize pe, opt, sections, root, off = 0, dir, entry_off;
    guint count, magic, ndirs;
    guint32 rva;
    const guint8 *value, *children;
    gsize vlen, clen, blen;

    if (size < 0x40 || f[0] != 'M' || f[1] != 'Z')
        return FALSE;
    pe = get_le(f + 0x3c, 4);
    if (pe + 24 > size || memcmp(f + pe, "PE\0\0", 4))
        return FALSE;
    count = get_le(f + pe + 6, 2);
    opt = pe + 24;
    sections = opt + get_le(f + pe + 20, 2);
    if (opt + 2 > size)
        return FALSE;
    magic = get_le(f + opt, 2);
    if (magic != 0x10b && magic != 0x20b)
        return FALSE;
    dir = opt + (magic == 0x10b ? 92 : 108);           /* NumberOfRvaAndSizes, then the directories */
    if (dir + 4 + 3 * 8 > size || (ndirs = get_le(f + dir, 4)) < 3)
        return FALSE;
    rva = get_le(f + dir + 4 + 2 * 8, 4);              /* the resource directory */
    if (!rva || !pe_offset(f, size, sections, count, rva, &root))
        return FALSE;
    /* type RT_VERSION (16), then its first name and first language */
    for (int level = 0; level < 3; level++) {
        gsize d = root + off, n;
        gboolean found = FALSE;
        if (d + 16 > size)
            return FALSE;
        n = get_le(f + d + 12, 2) + get_le(f + d + 14, 2);
        for (gsize i = 0; i < n && d + 16 + 8 * (i + 1) <= size; i++) {
            const guint8 *e = f + d + 16 + 8 * i;
            guint32 id = get_le(e, 4), to = get_le(e + 4, 4);
            if (level == 0 && id != 16)
                continue;
            if (((to & 0x80000000u) != 0) != (level < 2))
                return FALSE;
            off = to & 0x7fffffff;
            found = TRUE;
            break;
        }
        if (!found)
            return FALSE;
    }
    entry_off = root + off;
    if (entry_off + 8 > size || !pe_offset(f, size, sections, count, get_le(f + entry_off, 4), &off))
        return FALSE;
    blen = MIN((gsize)get_le(f + entry_off + 4, 4), size - off);
    if (!ver_block(f + off, blen, "VS_VERSION_INFO", &value, &vlen, &children, &clen, &blen) ||
        vlen < 52 || get_le(value, 4) != 0xfeef04bd)
        return FALSE;
    *version = g_strdup_printf("%u.%u.%u.%u", get_le(value + 10, 2), get_le(value + 8, 2),
                               get_le(value + 14, 2), get_le(value + 12, 2));
    *language = ver_language(children, clen);
    return TRUE;
}

static UINT do_GetFileVersion(LPCWSTR szFilePath, LPWSTR lpVersionBuf, DWORD *pcchVersionBuf,
                              LPWSTR lpLangBuf, DWORD *pcchLangBuf)
{
    char *path, *data = NULL, *version = NULL, lang[16] = "";
    gsize size;
    int language = -1;
    UINT r, r2;

    path = to_utf8(szFilePath);
    if (!g_file_test(path, G_FILE_TEST_IS_REGULAR) || !g_file_get_contents(path, &data, &size, NULL)) {
        g_free(path);
        return ERROR_FILE_NOT_FOUND;
    }
    g_free(path);
    if (!pe_version((const guint8 *)data, size, &version, &language)) {
        g_free(data);
        return ERROR_FILE_INVALID;
    }
    g_free(data);
    if (language >= 0)
        g_snprintf(lang, sizeof lang, "%d", language);
    r = copy_out(version, lpVersionBuf, pcchVersionBuf);
    r2 = copy_out(lang, lpLangBuf, pcchLangBuf);
    g_free(version);
    return r != ERROR_SUCCESS ? r : r2;
}

static UINT do_GetFileHash(LPCWSTR szFilePath, DWORD dwOptions, MSIFILEHASHINFO *pHash)
{
    GChecksum *md5;
    guint8 digest[16], buf[65536];
    gsize n = sizeof digest;
    size_t got;
    char *path;
    FILE *f;

    path = to_utf8(szFilePath);
    f = g_file_test(path, G_FILE_TEST_IS_REGULAR) ? fopen(path, "rb") : NULL;
    g_free(path);
    if (!f)
        return ERROR_FILE_NOT_FOUND;
    md5 = g_checksum_new(G_CHECKSUM_MD5);
    while ((got = fread(buf, 1, sizeof buf, f)) > 0)
        g_checksum_update(md5, buf, got);
    fclose(f);
    g_checksum_get_digest(md5, digest, &n);
    g_checksum_free(md5);
    /* the 16 bytes as four little-endian DWORDs (MsiFileHash HashPart1..4) */
    for (int i = 0; i < 4; i++)
        pHash->dwData[i] = get_le(digest + 4 * i, 4);
    return ERROR_SUCCESS;
}

/* ------------------------------------------------------------------ */
/* Installer engine stand-in                                           */

static INSTALLUI_HANDLERW ui_handler;

static UINT do_OpenPackage(LPCWSTR szPackagePath, MSIHANDLE *hProduct)
{
    LibmsiDatabase *db;
    GError *err = NULL;
    char *path = to_utf8(szPackagePath);

    *hProduct = 0;
    db = libmsi_database_new(path, LIBMSI_DB_FLAGS_READONLY, NULL, &err);
    g_clear_error(&err);
    g_free(path);
    if (!db)
        return ERROR_INSTALL_PACKAGE_OPEN_FAILED;
    *hProduct = handle_new(H_PACKAGE, db, NULL);
    return ERROR_SUCCESS;
}

static INSTALLUI_HANDLERW do_SetExternalUI(INSTALLUI_HANDLERW puiHandler, DWORD dwMessageFilter, void *pvContext)
{
    INSTALLUI_HANDLERW previous = ui_handler;
    ui_handler = puiHandler;
    return previous;
}

/* Runs nothing. */
static UINT do_DoAction(MSIHANDLE hInstall, LPCWSTR szAction)
{
    return handle_get(hInstall, H_PACKAGE) ? ERROR_SUCCESS : ERROR_INVALID_HANDLE;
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

MSIAPI UINT MsiDatabaseApplyTransformW(MSIHANDLE hDatabase, LPCWSTR szTransformFile, int iErrorConditions)
{ LOCKED(UINT, do_DatabaseApplyTransform(hDatabase, szTransformFile, iErrorConditions)); }

MSIAPI UINT MsiDatabaseGenerateTransformW(MSIHANDLE hDatabase, MSIHANDLE hDatabaseReference,
                                          LPCWSTR szTransformFile, int iReserved1, int iReserved2)
{ LOCKED(UINT, do_DatabaseGenerateTransform(hDatabase, hDatabaseReference, szTransformFile,
                                            iReserved1, iReserved2)); }

MSIAPI UINT MsiCreateTransformSummaryInfoW(MSIHANDLE hDatabase, MSIHANDLE hDatabaseReference,
                                           LPCWSTR szTransformFile, int iErrorConditions, int iValidation)
{ LOCKED(UINT, do_CreateTransformSummaryInfo(hDatabase, hDatabaseReference, szTransformFile,
                                             iErrorConditions, iValidation)); }

MSIAPI UINT MsiDatabaseMergeW(MSIHANDLE hDatabase, MSIHANDLE hDatabaseMerge, LPCWSTR szTableName)
{ LOCKED(UINT, do_DatabaseMerge(hDatabase, hDatabaseMerge, szTableName)); }

MSIAPI UINT MsiGetFileVersionW(LPCWSTR szFilePath, LPWSTR lpVersionBuf, DWORD *pcchVersionBuf,
                               LPWSTR lpLangBuf, DWORD *pcchLangBuf)
{ LOCKED(UINT, do_GetFileVersion(szFilePath, lpVersionBuf, pcchVersionBuf, lpLangBuf, pcchLangBuf)); }

MSIAPI UINT MsiGetFileHashW(LPCWSTR szFilePath, DWORD dwOptions, MSIFILEHASHINFO *pHash)
{ LOCKED(UINT, do_GetFileHash(szFilePath, dwOptions, pHash)); }

MSIAPI UINT MsiOpenPackageW(LPCWSTR szPackagePath, MSIHANDLE *hProduct)
{ LOCKED(UINT, do_OpenPackage(szPackagePath, hProduct)); }

MSIAPI INSTALLUI_HANDLERW MsiSetExternalUIW(INSTALLUI_HANDLERW puiHandler, DWORD dwMessageFilter,
                                            void *pvContext)
{ LOCKED(INSTALLUI_HANDLERW, do_SetExternalUI(puiHandler, dwMessageFilter, pvContext)); }

MSIAPI UINT MsiDoActionW(MSIHANDLE hInstall, LPCWSTR szAction)
{ LOCKED(UINT, do_DoAction(hInstall, szAction)); }
