/* Stand-in for the Windows DLLs the program calls, as one Linux shared library (libwinapi.so,
 * wired by stubs/app.config): cldapi.dll, the Cloud Files API, as a filter-less platform over the
 * local file system; kernel32.dll (file attributes and handles, working-set trim); shell32.dll
 * (change notices; there is no shell here). Windows' wide strings are UTF-16; errors are
 * Windows' own HRESULTs. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <limits.h>
#include <malloc.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

#define INVALID_FILE_ATTRIBUTES 0xFFFFFFFFu
#define FILE_ATTRIBUTE_DIRECTORY 0x10u
#define FILE_ATTRIBUTE_NORMAL 0x80u
#define FILE_FLAG_BACKUP_SEMANTICS 0x02000000u
#define WRITE_ACCESS 0x40000006u /* GENERIC_WRITE | FILE_APPEND_DATA | FILE_WRITE_DATA */
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_CLOUD_FILE_ALREADY_CONNECTED 378
#define S_OK 0
#define E_INVALIDARG ((int32_t)0x80070057)
#define HR(code) ((int32_t)(0x80070000u | (code)))

/* Converts between UTF-16LE and UTF-8 (either way); the result is zero-terminated, the caller frees it. */
static char *conv(const char *to, const char *from, const char *in, size_t len, size_t *outlen)
{
    size_t cap = 2 * len + 4, left = cap;
    char *out = calloc(cap, 1), *o = out, *i = (char *)in;
    iconv_t cd = iconv_open(to, from);
    iconv(cd, &i, &len, &o, &left);
    iconv_close(cd);
    if (outlen) *outlen = o - out;
    return out;
}

static char *u8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    return conv("UTF-8", "UTF-16LE", (const char *)w, 2 * n, NULL);
}

/* HRESULT of the last failed system call. */
static int32_t hr_errno(void)
{
    return HR(errno == ENOENT || errno == ENOTDIR ? ERROR_FILE_NOT_FOUND : ERROR_ACCESS_DENIED);
}

/* ---------------- kernel32.dll ---------------- */

uint32_t GetFileAttributesW(const uint16_t *name)
{
    char *p = u8(name);
    struct stat st;
    uint32_t a = INVALID_FILE_ATTRIBUTES;
    if (stat(p, &st) != 0) errno = ERROR_FILE_NOT_FOUND;
    else a = S_ISDIR(st.st_mode) ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
    free(p);
    return a;
}

/* Opens an existing path; the descriptor is the handle. On failure errno holds the Win32 code,
 * which the caller reads as its last error. */
intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition,
                     uint32_t flags, void *template_file)
{
    char *p = u8(name);
    struct stat st;
    int fd = -1, err = ERROR_FILE_NOT_FOUND;
    if (stat(p, &st) == 0)
    {
        int dir = S_ISDIR(st.st_mode);
        if (dir && !(flags & FILE_FLAG_BACKUP_SEMANTICS)) err = ERROR_ACCESS_DENIED;
        else if ((fd = open(p, dir || !(access & WRITE_ACCESS) ? O_RDONLY : O_RDWR)) < 0)
            err = errno == ENOENT ? ERROR_FILE_NOT_FOUND : ERROR_ACCESS_DENIED;
    }
    free(p);
    errno = err;
    return fd;
}

int CloseHandle(intptr_t h)
{
    return close((int)h) == 0;
}

/* (SIZE_T)-1 for both sizes trims the working set: every page of this process that the kernel
 * can page out leaves memory, and malloc's free memory goes back to the system. */
int SetProcessWorkingSetSize(void *process, intptr_t min, intptr_t max)
{
    if (min == -1 && max == -1)
    {
        char line[PATH_MAX + 128];
        unsigned long lo, hi;
        FILE *maps = fopen("/proc/self/maps", "r");
        malloc_trim(0);
        while (maps && fgets(line, sizeof line, maps))
            if (sscanf(line, "%lx-%lx", &lo, &hi) == 2) madvise((void *)lo, hi - lo, MADV_PAGEOUT);
        if (maps) fclose(maps);
    }
    return 1;
}

/* ---------------- shell32.dll ---------------- */

void SHChangeNotify(int event_id, unsigned flags, const void *item1, const void *item2)
{
}

/* ---------------- cldapi.dll ---------------- */

typedef void (*CF_CALLBACK)(const void *info, const void *params);
typedef struct { int32_t Type; CF_CALLBACK Callback; } CF_CALLBACK_REGISTRATION;
#define CF_CALLBACK_TYPE_FETCH_DATA 0
#define CF_CALLBACK_TYPE_CANCEL_FETCH_DATA 2
#define CF_CALLBACK_TYPE_NONE (-1)

/* A connected sync root: its real path and the callbacks it registered. */
struct root
{
    struct root *next;
    int64_t key;
    char *path;
    void *context;
    CF_CALLBACK fetch, cancel;
};

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static struct root *roots;
static int64_t last_key;

int32_t CfConnectSyncRoot(const uint16_t *sync_root_path, const CF_CALLBACK_REGISTRATION *table, void *context,
                          int32_t flags, int64_t *key)
{
    char *p = u8(sync_root_path), *path = realpath(p, NULL);
    int32_t hr = path ? S_OK : hr_errno();
    free(p);
    pthread_mutex_lock(&mu);
    for (struct root *r = roots; r && path; r = r->next)
        if (strcmp(r->path, path) == 0) hr = HR(ERROR_CLOUD_FILE_ALREADY_CONNECTED);
    if (hr == S_OK)
    {
        struct root *r = calloc(1, sizeof *r);
        r->key = *key = ++last_key;
        r->path = path;
        r->context = context;
        for (; table->Type != CF_CALLBACK_TYPE_NONE; table++)
            if (table->Type == CF_CALLBACK_TYPE_FETCH_DATA) r->fetch = table->Callback;
            else if (table->Type == CF_CALLBACK_TYPE_CANCEL_FETCH_DATA) r->cancel = table->Callback;
        r->next = roots;
        roots = r;
    }
    else free(path);
    pthread_mutex_unlock(&mu);
    return hr;
}

int32_t CfDisconnectSyncRoot(int64_t key)
{
    int32_t hr = E_INVALIDARG;
    pthread_mutex_lock(&mu);
    for (struct root **at = &roots, *r; (r = *at); at = &r->next)
        if (r->key == key)
        {
            *at = r->next;
            free(r->path);
            free(r);
            hr = S_OK;
            break;
        }
    pthread_mutex_unlock(&mu);
    return hr;
}
