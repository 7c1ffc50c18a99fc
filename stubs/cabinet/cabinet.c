/*
 * Stand-in for the FCI part of Windows' cabinet.dll on Linux: FCICreate,
 * FCIAddFile, FCIFlushCabinet and FCIDestroy, writing the cabinet with libgcab.
 *
 * Built as a shared object literally named "cabinet.dll" so that Mono's
 * [DllImport("cabinet.dll", CallingConvention = Cdecl, CharSet = Ansi)] finds
 * it next to the assembly.  Windows ABI shapes from fci.h:
 *   LONG, ULONG, UINT, int, BOOL = 32 bits; INT_PTR = pointer sized;
 *   USHORT = 16 bits; strings are ANSI char *.
 *
 * As FCI does, the stub goes through the caller's callbacks: the context is
 * allocated with pfna and freed with pfnf; FCIAddFile opens each source file
 * with pfnfcigoi (which also gives its date, time and attributes), reads it
 * with pfnread and closes it with pfnclose; FCIFlushCabinet builds the
 * cabinet with libgcab in memory, writes it to szCabPath + szCab with pfnopen,
 * pfnwrite and pfnclose, calls pfnfcifp for every file it holds, reports the
 * cabinet with pfnfcis (statusCabinet) and, when asked, calls pfnfcignc.
 *
 * Not done here: spanning several cabinets (cb, cbFolderThresh), reserve
 * areas, temporary files (file data stays in memory, so pfnfcigtf, pfnseek
 * and pfndelete are kept but never called).  libgcab compresses only MSZIP:
 * QUANTUM and LZX folders are written as MSZIP.  Files go into one folder;
 * a new folder starts when the compression type changes, as in FCI.
 */
#include <stdint.h>
#include <string.h>
#include <glib.h>
#include <gio/gio.h>
#include <libgcab.h>

typedef int32_t BOOL;
typedef int32_t LONG;
typedef uint32_t ULONG;
typedef uint32_t UINT;
typedef uint16_t USHORT;
typedef intptr_t INT_PTR;
typedef uint16_t TCOMP;
typedef void *HFCI;

#define FCIAPI __attribute__((visibility("default")))

typedef struct {
    int erfOper;
    int erfType;
    BOOL fError;
} ERF, *PERF;

#define CB_MAX_DISK_NAME    256
#define CB_MAX_CABINET_NAME 256
#define CB_MAX_CAB_PATH     256

typedef struct {
    ULONG cb;
    ULONG cbFolderThresh;
    UINT cbReserveCFHeader;
    UINT cbReserveCFFolder;
    UINT cbReserveCFData;
    int iCab;
    int iDisk;
    int fFailOnIncompressible;
    USHORT setID;
    char szDisk[CB_MAX_DISK_NAME];
    char szCab[CB_MAX_CABINET_NAME];
    char szCabPath[CB_MAX_CAB_PATH];
} CCAB, *PCCAB;

/* FCIERROR */
#define FCIERR_NONE           0
#define FCIERR_OPEN_SRC       1
#define FCIERR_READ_SRC       2
#define FCIERR_ALLOC_FAIL     3
#define FCIERR_TEMP_FILE      4
#define FCIERR_BAD_COMPR_TYPE 5
#define FCIERR_CAB_FILE       6
#define FCIERR_USER_ABORT     7
#define FCIERR_MCI_FAIL       8

/* TCOMP */
#define tcompMASK_TYPE    0x000F
#define tcompTYPE_NONE    0x0000
#define tcompTYPE_MSZIP   0x0001
#define tcompTYPE_QUANTUM 0x0002
#define tcompTYPE_LZX     0x0003

/* FNFCISTATUS typeStatus */
#define statusCabinet 2

/* File attribute that FCIAddFile sets for fExecute. */
#define _A_EXEC 0x40

/* Windows C runtime open flags and permission mode, as FCI passes them to pfnopen. */
#define _O_RDWR   0x0002
#define _O_CREAT  0x0100
#define _O_TRUNC  0x0200
#define _O_BINARY 0x8000
#define _S_IREAD  0x0100
#define _S_IWRITE 0x0080

typedef int (*PFNFCIFILEPLACED)(PCCAB pccab, char *pszFile, LONG cbFile, BOOL fContinuation, void *pv);
typedef void *(*PFNFCIALLOC)(ULONG cb);
typedef void (*PFNFCIFREE)(void *memory);
typedef INT_PTR (*PFNFCIOPEN)(char *pszFile, int oflag, int pmode, int *err, void *pv);
typedef UINT (*PFNFCIREAD)(INT_PTR hf, void *memory, UINT cb, int *err, void *pv);
typedef UINT (*PFNFCIWRITE)(INT_PTR hf, void *memory, UINT cb, int *err, void *pv);
typedef int (*PFNFCICLOSE)(INT_PTR hf, int *err, void *pv);
typedef LONG (*PFNFCISEEK)(INT_PTR hf, LONG dist, int seektype, int *err, void *pv);
typedef int (*PFNFCIDELETE)(char *pszFile, int *err, void *pv);
typedef BOOL (*PFNFCIGETTEMPFILE)(char *pszTempName, int cbTempName, void *pv);
typedef BOOL (*PFNFCIGETNEXTCABINET)(PCCAB pccab, ULONG cbPrevCab, void *pv);
typedef LONG (*PFNFCISTATUS)(UINT typeStatus, ULONG cb1, ULONG cb2, void *pv);
typedef INT_PTR (*PFNFCIGETOPENINFO)(char *pszName, USHORT *pdate, USHORT *ptime, USHORT *pattribs, int *err, void *pv);

/* One file added to the cabinet under construction. */
typedef struct {
    char *name;
    GBytes *data;
    USHORT date, time, attribs;
    int comptype;
} Entry;

/* The FCI context (HFCI): the caller's CCAB, callbacks and the files added so far. */
typedef struct {
    PERF perf;
    CCAB ccab;
    PFNFCIFILEPLACED fileplaced;
    PFNFCIFREE free;
    PFNFCIOPEN open;
    PFNFCIREAD read;
    PFNFCIWRITE write;
    PFNFCICLOSE close;
    void *pv;
    GPtrArray *entries;
} Context;

static void entry_free(gpointer p)
{
    Entry *entry = p;
    g_free(entry->name);
    g_bytes_unref(entry->data);
    g_free(entry);
}

/* Fills the caller's ERF as FCI does and returns FALSE. */
static BOOL fail(PERF perf, int oper, int type)
{
    perf->erfOper = oper;
    perf->erfType = type;
    perf->fError = TRUE;
    return FALSE;
}

FCIAPI HFCI FCICreate(PERF perf, PFNFCIFILEPLACED pfnfcifp, PFNFCIALLOC pfna, PFNFCIFREE pfnf,
                      PFNFCIOPEN pfnopen, PFNFCIREAD pfnread, PFNFCIWRITE pfnwrite, PFNFCICLOSE pfnclose,
                      PFNFCISEEK pfnseek, PFNFCIDELETE pfndelete, PFNFCIGETTEMPFILE pfnfcigtf,
                      PCCAB pccab, void *pv)
{
    (void)pfnseek; (void)pfndelete; (void)pfnfcigtf;
    Context *ctx = pfna(sizeof(Context));
    if (ctx == NULL) {
        fail(perf, FCIERR_ALLOC_FAIL, 0);
        return NULL;
    }
    memset(ctx, 0, sizeof(Context));
    ctx->perf = perf;
    ctx->ccab = *pccab;
    ctx->fileplaced = pfnfcifp;
    ctx->free = pfnf;
    ctx->open = pfnopen;
    ctx->read = pfnread;
    ctx->write = pfnwrite;
    ctx->close = pfnclose;
    ctx->pv = pv;
    ctx->entries = g_ptr_array_new_with_free_func(entry_free);
    perf->erfOper = FCIERR_NONE;
    perf->erfType = 0;
    perf->fError = FALSE;
    return ctx;
}

FCIAPI BOOL FCIAddFile(HFCI hfci, char *pszSourceFile, char *pszFileName, BOOL fExecute,
                       PFNFCIGETNEXTCABINET pfnfcignc, PFNFCISTATUS pfnfcis, PFNFCIGETOPENINFO pfnfcigoi,
                       TCOMP typeCompress)
{
    (void)pfnfcignc; (void)pfnfcis;
    Context *ctx = hfci;
    int comptype;
    switch (typeCompress & tcompMASK_TYPE) {
    case tcompTYPE_NONE: comptype = GCAB_COMPRESSION_NONE; break;
    case tcompTYPE_MSZIP:
    case tcompTYPE_QUANTUM:
    case tcompTYPE_LZX: comptype = GCAB_COMPRESSION_MSZIP; break;
    default: return fail(ctx->perf, FCIERR_BAD_COMPR_TYPE, 0);
    }

    USHORT date = 0, time = 0, attribs = 0;
    int err = 0;
    INT_PTR hf = pfnfcigoi(pszSourceFile, &date, &time, &attribs, &err, ctx->pv);
    if (hf == -1)
        return fail(ctx->perf, FCIERR_OPEN_SRC, err);

    GByteArray *data = g_byte_array_new();
    guint8 buffer[32768];
    for (;;) {
        UINT n = ctx->read(hf, buffer, sizeof buffer, &err, ctx->pv);
        if (n == (UINT)-1) {
            ctx->close(hf, &err, ctx->pv);
            g_byte_array_unref(data);
            return fail(ctx->perf, FCIERR_READ_SRC, err);
        }
        if (n == 0)
            break;
        g_byte_array_append(data, buffer, n);
    }
    ctx->close(hf, &err, ctx->pv);

    Entry *entry = g_new0(Entry, 1);
    entry->name = g_strdup(pszFileName);
    entry->data = g_byte_array_free_to_bytes(data);
    entry->date = date;
    entry->time = time;
    entry->attribs = fExecute ? (attribs | _A_EXEC) : attribs;
    entry->comptype = comptype;
    g_ptr_array_add(ctx->entries, entry);
    return TRUE;
}

/* Builds the cabinet of the added files with libgcab and returns its bytes, or NULL. */
static GBytes *build_cabinet(Context *ctx)
{
    GError *error = NULL;
    GCabCabinet *cabinet = gcab_cabinet_new();
    GCabFolder *folder = NULL;
    GBytes *bytes = NULL;
    for (guint i = 0; i < ctx->entries->len; i++) {
        Entry *entry = g_ptr_array_index(ctx->entries, i);
        if (folder == NULL || gcab_folder_get_comptype(folder) != entry->comptype) {
            folder = gcab_folder_new(entry->comptype);
            gboolean added = gcab_cabinet_add_folder(cabinet, folder, &error);
            g_object_unref(folder);
            if (!added)
                goto out;
        }
        GCabFile *file = gcab_file_new_with_bytes(entry->name, entry->data);
        /* MS-DOS date and time: day 0-4, month 5-8, year-1980 9-15; seconds/2 0-4, minutes 5-10, hours 11-15. */
        GDateTime *dt = g_date_time_new_utc(1980 + (entry->date >> 9), MAX((entry->date >> 5) & 0xF, 1),
                                            MAX(entry->date & 0x1F, 1), entry->time >> 11,
                                            (entry->time >> 5) & 0x3F, (entry->time & 0x1F) * 2);
        if (dt != NULL) {
            gcab_file_set_date_time(file, dt);
            g_date_time_unref(dt);
        }
        gcab_file_set_attributes(file, entry->attribs);
        gboolean added = gcab_folder_add_file(folder, file, FALSE, NULL, &error);
        g_object_unref(file);
        if (!added)
            goto out;
    }
    GOutputStream *stream = g_memory_output_stream_new_resizable();
    if (gcab_cabinet_write_simple(cabinet, stream, NULL, NULL, NULL, &error) &&
        g_output_stream_close(stream, NULL, &error))
        bytes = g_memory_output_stream_steal_as_bytes(G_MEMORY_OUTPUT_STREAM(stream));
    g_object_unref(stream);
out:
    if (error != NULL)
        g_error_free(error);
    g_object_unref(cabinet);
    return bytes;
}

FCIAPI BOOL FCIFlushCabinet(HFCI hfci, BOOL fGetNextCab, PFNFCIGETNEXTCABINET pfnfcignc, PFNFCISTATUS pfnfcis)
{
    Context *ctx = hfci;
    GBytes *bytes = build_cabinet(ctx);
    if (bytes == NULL)
        return fail(ctx->perf, FCIERR_MCI_FAIL, 0);

    char *path = g_strconcat(ctx->ccab.szCabPath, ctx->ccab.szCab, NULL);
    int err = 0;
    INT_PTR hf = ctx->open(path, _O_RDWR | _O_CREAT | _O_TRUNC | _O_BINARY, _S_IREAD | _S_IWRITE, &err, ctx->pv);
    g_free(path);
    if (hf == -1) {
        g_bytes_unref(bytes);
        return fail(ctx->perf, FCIERR_CAB_FILE, err);
    }
    gsize size;
    const guint8 *data = g_bytes_get_data(bytes, &size);
    for (gsize done = 0; done < size;) {
        UINT chunk = (UINT)MIN(size - done, 32768);
        UINT n = ctx->write(hf, (void *)(data + done), chunk, &err, ctx->pv);
        if (n != chunk) {
            ctx->close(hf, &err, ctx->pv);
            g_bytes_unref(bytes);
            return fail(ctx->perf, FCIERR_CAB_FILE, err);
        }
        done += n;
    }
    g_bytes_unref(bytes);
    if (ctx->close(hf, &err, ctx->pv) != 0)
        return fail(ctx->perf, FCIERR_CAB_FILE, err);

    for (guint i = 0; i < ctx->entries->len; i++) {
        Entry *entry = g_ptr_array_index(ctx->entries, i);
        if (ctx->fileplaced(&ctx->ccab, entry->name, (LONG)g_bytes_get_size(entry->data), FALSE, ctx->pv) == -1)
            return fail(ctx->perf, FCIERR_USER_ABORT, 0);
    }
    if (pfnfcis(statusCabinet, (ULONG)size, (ULONG)size, ctx->pv) == -1)
        return fail(ctx->perf, FCIERR_USER_ABORT, 0);
    g_ptr_array_set_size(ctx->entries, 0);
    ctx->ccab.iCab++;
    return TRUE;
}

FCIAPI BOOL FCIDestroy(HFCI hfci)
{
    Context *ctx = hfci;
    if (ctx == NULL)
        return FALSE;
    g_ptr_array_unref(ctx->entries);
    ctx->free(ctx);
    return TRUE;
}
