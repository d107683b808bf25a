/* Stand-in for the Windows DLLs the program calls, as one Linux shared library (libwinapi.so,
 * wired by stubs/app.config): cldapi.dll, the Cloud Files API, as a filter-less platform over the
 * local file system; kernel32.dll (file attributes and handles, working-set trim); shell32.dll
 * (change notices; there is no shell here). Windows' wide strings are UTF-16; errors are
 * Windows' own HRESULTs. A hydration waits 60 s for its data, as on Windows, or the seconds that
 * the environment variable CFSTUB_FETCH_TIMEOUT gives. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <ftw.h>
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
#include <sys/xattr.h>
#include <time.h>
#include <unistd.h>

#define INVALID_FILE_ATTRIBUTES 0xFFFFFFFFu
#define FILE_ATTRIBUTE_DIRECTORY 0x10u
#define FILE_ATTRIBUTE_NORMAL 0x80u
#define FILE_ATTRIBUTE_REPARSE_POINT 0x400u
#define FILE_ATTRIBUTE_PINNED 0x80000u
#define FILE_ATTRIBUTE_UNPINNED 0x100000u
#define FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS 0x400000u
#define FILE_FLAG_BACKUP_SEMANTICS 0x02000000u
#define WRITE_ACCESS 0x40000006u /* GENERIC_WRITE | FILE_APPEND_DATA | FILE_WRITE_DATA */
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_ALREADY_EXISTS 183
#define ERROR_MORE_DATA 234
#define ERROR_CLOUD_FILE_PROVIDER_NOT_RUNNING 362
#define ERROR_NOT_A_CLOUD_FILE 376
#define ERROR_CLOUD_FILE_NOT_IN_SYNC 377
#define ERROR_CLOUD_FILE_ALREADY_CONNECTED 378
#define ERROR_CLOUD_FILE_INVALID_REQUEST 380
#define ERROR_CLOUD_FILE_UNSUCCESSFUL 389
#define ERROR_CLOUD_FILE_PINNED 392
#define ERROR_CLOUD_FILE_REQUEST_TIMEOUT 426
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
    return HR(errno == ENOENT || errno == ENOTDIR ? ERROR_FILE_NOT_FOUND : errno == EEXIST ? ERROR_ALREADY_EXISTS : ERROR_ACCESS_DENIED);
}

/* A placeholder's state lives in user xattrs of the file, so it lasts and a change raises
 * IN_ATTRIB: its identity (present on every placeholder), pin state, in-sync state and whether it
 * is online-only (its data not here). A missing number reads 0. */
#define X_IDENTITY "user.cf.identity"
#define X_PIN "user.cf.pin"
#define X_INSYNC "user.cf.insync"
#define X_ONLINE "user.cf.online"
#define CF_PIN_STATE_PINNED 1
#define CF_PIN_STATE_UNPINNED 2

static int is_placeholder(const char *p)
{
    return getxattr(p, X_IDENTITY, NULL, 0) >= 0;
}

static int get_state(const char *p, const char *name)
{
    char b[8] = "";
    return getxattr(p, name, b, sizeof b - 1) > 0 ? atoi(b) : 0;
}

static void set_state(const char *p, const char *name, int value)
{
    char b[8];
    setxattr(p, name, b, snprintf(b, sizeof b, "%d", value), 0);
}

/* The path behind a handle, or NULL with *hr set; a placeholder's only when must_be_placeholder. */
static char *handle_path(intptr_t h, int must_be_placeholder, int32_t *hr)
{
    char link[32], *p;
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)h);
    p = realpath(link, NULL);
    *hr = !p ? HR(ERROR_INVALID_HANDLE) : must_be_placeholder && !is_placeholder(p) ? HR(ERROR_NOT_A_CLOUD_FILE) : S_OK;
    if (*hr != S_OK) free(p);
    return *hr == S_OK ? p : NULL;
}

/* ---------------- kernel32.dll ---------------- */

uint32_t GetFileAttributesW(const uint16_t *name)
{
    char *p = u8(name);
    struct stat st;
    uint32_t a = INVALID_FILE_ATTRIBUTES;
    if (stat(p, &st) != 0) errno = ERROR_FILE_NOT_FOUND;
    else if (!is_placeholder(p)) a = S_ISDIR(st.st_mode) ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
    else
    {
        int pin = get_state(p, X_PIN);
        a = (S_ISDIR(st.st_mode) ? FILE_ATTRIBUTE_DIRECTORY : 0) | FILE_ATTRIBUTE_REPARSE_POINT
            | (get_state(p, X_ONLINE) ? FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS : 0)
            | (pin == CF_PIN_STATE_PINNED ? FILE_ATTRIBUTE_PINNED : pin == CF_PIN_STATE_UNPINNED ? FILE_ATTRIBUTE_UNPINNED : 0);
    }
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

/* A connected sync root: its real path, its file id and the callbacks it registered. */
struct root
{
    struct root *next;
    int64_t key, file_id;
    char *path;
    void *context;
    CF_CALLBACK fetch, cancel;
};

/* A hydration waiting for its data, keyed by its transfer key. */
struct transfer
{
    struct transfer *next;
    int64_t key, root_key, size, received;
    const char *path;
    enum { PENDING, DONE, FAILED } state;
};

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t arrived = PTHREAD_COND_INITIALIZER;
static struct root *roots;
static struct transfer *transfers;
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
        struct stat st;
        r->key = *key = ++last_key;
        r->file_id = stat(path, &st) == 0 ? (int64_t)st.st_ino : 0;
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
    for (struct transfer *t = transfers; t; t = t->next)
        if (t->root_key == key && t->state == PENDING) t->state = FAILED;
    pthread_cond_broadcast(&arrived);
    pthread_mutex_unlock(&mu);
    return hr;
}

/* The connected root that holds a path, or NULL; called with mu held. */
static struct root *root_of(const char *p)
{
    for (struct root *r = roots; r; r = r->next)
        if (strncmp(p, r->path, strlen(r->path)) == 0 && p[strlen(r->path)] == '/') return r;
    return NULL;
}

typedef struct
{
    int64_t CreationTime, LastAccessTime, LastWriteTime, ChangeTime;
    uint32_t FileAttributes;
    int64_t FileSize;
} CF_FS_METADATA;

typedef struct
{
    const uint16_t *RelativeFileName;
    CF_FS_METADATA FsMetadata;
    const void *FileIdentity;
    uint32_t FileIdentityLength;
    int32_t Flags;
    int32_t Result;
    int64_t CreateUsn;
} CF_PLACEHOLDER_CREATE_INFO;

#define CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC 2
#define CF_CONVERT_FLAG_MARK_IN_SYNC 1
#define CF_SET_PIN_FLAG_RECURSE 1

/* A FILETIME (100 ns since 1601) as a Unix time. */
static struct timespec unix_time(int64_t filetime)
{
    int64_t t = filetime - 116444736000000000LL;
    struct timespec ts = { t / 10000000, t % 10000000 * 100 };
    return ts;
}

/* Each entry becomes an online-only file of its size, with no data, or a folder. An existing name
 * fails that entry alone; the call fails when any entry failed. */
int32_t CfCreatePlaceholders(const uint16_t *base_directory, CF_PLACEHOLDER_CREATE_INFO *items, uint32_t count,
                             int32_t flags, uint32_t *entries_processed)
{
    char *dir = u8(base_directory);
    int32_t hr = S_OK;
    for (uint32_t i = 0; i < count; i++)
    {
        CF_PLACEHOLDER_CREATE_INFO *it = &items[i];
        char *name = u8(it->RelativeFileName), *p = malloc(strlen(dir) + strlen(name) + 2);
        int folder = (it->FsMetadata.FileAttributes & FILE_ATTRIBUTE_DIRECTORY) != 0, fd = -1;
        sprintf(p, "%s/%s", dir, name);
        if (folder ? mkdir(p, 0777) == 0
                   : (fd = open(p, O_WRONLY | O_CREAT | O_EXCL, 0666)) >= 0 && ftruncate(fd, it->FsMetadata.FileSize) == 0)
        {
            struct timespec times[2] = { unix_time(it->FsMetadata.LastAccessTime), unix_time(it->FsMetadata.LastWriteTime) };
            setxattr(p, X_IDENTITY, it->FileIdentity, it->FileIdentityLength, 0);
            set_state(p, X_INSYNC, (it->Flags & CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC) != 0);
            if (!folder) set_state(p, X_ONLINE, 1);
            utimensat(AT_FDCWD, p, times, 0);
            it->Result = S_OK;
        }
        else hr = it->Result = hr_errno();
        if (fd >= 0) close(fd);
        free(name);
        free(p);
    }
    free(dir);
    *entries_processed = count;
    return hr;
}

/* CF_PLACEHOLDER_BASIC_INFO: PinState, InSyncState, FileId, SyncRootFileId, FileIdentityLength,
 * then the identity from offset 28. What does not fit is cut off with ERROR_MORE_DATA. */
int32_t CfGetPlaceholderInfo(intptr_t h, int32_t info_class, uint8_t *buffer, uint32_t length, uint32_t *returned)
{
    int32_t hr;
    char *p = handle_path(h, 1, &hr);
    uint8_t info[28 + 4096];
    struct stat st;
    if (!p) return hr;
    int32_t head[2] = { get_state(p, X_PIN), get_state(p, X_INSYNC) };
    ssize_t n = getxattr(p, X_IDENTITY, info + 28, sizeof info - 28);
    uint32_t id_length = n > 0 ? n : 0, total = 28 + id_length;
    int64_t ids[2] = { stat(p, &st) == 0 ? (int64_t)st.st_ino : 0, 0 };
    pthread_mutex_lock(&mu);
    struct root *r = root_of(p);
    if (r) ids[1] = r->file_id;
    pthread_mutex_unlock(&mu);
    memcpy(info, head, 8);
    memcpy(info + 8, ids, 16);
    memcpy(info + 24, &id_length, 4);
    *returned = total < length ? total : length;
    memcpy(buffer, info, *returned);
    free(p);
    return total > length ? HR(ERROR_MORE_DATA) : S_OK;
}

int32_t CfConvertToPlaceholder(intptr_t h, const void *identity, uint32_t identity_length, int32_t flags, void *usn,
                               void *overlapped)
{
    int32_t hr;
    char *p = handle_path(h, 0, &hr);
    if (!p) return hr;
    if (setxattr(p, X_IDENTITY, identity, identity_length, 0) != 0) hr = hr_errno();
    else set_state(p, X_INSYNC, (flags & CF_CONVERT_FLAG_MARK_IN_SYNC) != 0);
    free(p);
    return hr;
}

int32_t CfSetInSyncState(intptr_t h, int32_t in_sync_state, int32_t flags, void *usn)
{
    int32_t hr;
    char *p = handle_path(h, 1, &hr);
    if (p) set_state(p, X_INSYNC, in_sync_state);
    free(p);
    return hr;
}

static int pin_value;

static int pin_one(const char *p, const struct stat *st, int type, struct FTW *ftw)
{
    if (is_placeholder(p)) set_state(p, X_PIN, pin_value);
    return 0;
}

/* RECURSE on a folder sets every placeholder in it, the folder included. */
int32_t CfSetPinState(intptr_t h, int32_t pin_state, int32_t flags, void *overlapped)
{
    int32_t hr;
    struct stat st;
    char *p = handle_path(h, 0, &hr);
    if (!p) return hr;
    if ((flags & CF_SET_PIN_FLAG_RECURSE) && stat(p, &st) == 0 && S_ISDIR(st.st_mode))
    {
        pthread_mutex_lock(&mu);
        pin_value = pin_state;
        nftw(p, pin_one, 16, FTW_PHYS);
        pthread_mutex_unlock(&mu);
    }
    else if (is_placeholder(p)) set_state(p, X_PIN, pin_state);
    else hr = HR(ERROR_NOT_A_CLOUD_FILE);
    free(p);
    return hr;
}

/* Drops the whole file's data, keeping its size and times; a pinned or not-in-sync file is refused. */
int32_t CfDehydratePlaceholder(intptr_t h, int64_t offset, int64_t length, int32_t flags, void *overlapped)
{
    int32_t hr;
    struct stat st;
    char *p = handle_path(h, 1, &hr);
    if (!p) return hr;
    if (get_state(p, X_PIN) == CF_PIN_STATE_PINNED) hr = HR(ERROR_CLOUD_FILE_PINNED);
    else if (!get_state(p, X_INSYNC)) hr = HR(ERROR_CLOUD_FILE_NOT_IN_SYNC);
    else if (stat(p, &st) != 0 || truncate(p, 0) != 0 || truncate(p, st.st_size) != 0) hr = hr_errno();
    else
    {
        struct timespec times[2] = { st.st_atim, st.st_mtim };
        utimensat(AT_FDCWD, p, times, 0);
        set_state(p, X_ONLINE, 1);
    }
    free(p);
    return hr;
}

/* Back to a plain file that keeps its data; an online-only file has none to keep. */
int32_t CfRevertPlaceholder(intptr_t h, int32_t flags, void *overlapped)
{
    int32_t hr;
    char *p = handle_path(h, 1, &hr);
    if (!p) return hr;
    if (get_state(p, X_ONLINE)) hr = HR(ERROR_CLOUD_FILE_INVALID_REQUEST);
    else
    {
        removexattr(p, X_IDENTITY);
        removexattr(p, X_PIN);
        removexattr(p, X_INSYNC);
        removexattr(p, X_ONLINE);
    }
    free(p);
    return hr;
}

typedef struct
{
    uint32_t StructSize;
    int64_t ConnectionKey;
    void *CallbackContext;
    const uint16_t *VolumeGuidName, *VolumeDosName;
    uint32_t VolumeSerialNumber;
    int64_t SyncRootFileId;
    const void *SyncRootIdentity;
    uint32_t SyncRootIdentityLength;
    int64_t FileId, FileSize;
    const void *FileIdentity;
    uint32_t FileIdentityLength;
    const uint16_t *NormalizedPath;
    int64_t TransferKey;
    uint8_t PriorityHint;
    const void *CorrelationVector, *ProcessInfo;
    int64_t RequestKey;
} CF_CALLBACK_INFO;

/* Asks the connected root holding the file for its data and waits until CfExecute has written it
 * all, a failure status arrives or the time is up; then the root is told the fetch is canceled. */
static int32_t fetch(const char *p, const struct stat *st)
{
    uint8_t identity[4096];
    ssize_t n = getxattr(p, X_IDENTITY, identity, sizeof identity);
    char *wide = conv("UTF-16LE", "UTF-8", p, strlen(p), NULL);
    const char *timeout = getenv("CFSTUB_FETCH_TIMEOUT");
    struct transfer t = { .path = p, .size = st->st_size };
    CF_CALLBACK_INFO info = { .StructSize = sizeof info, .FileId = st->st_ino, .FileSize = st->st_size,
                              .FileIdentity = identity, .FileIdentityLength = n > 0 ? n : 0, .NormalizedPath = (uint16_t *)wide };
    CF_CALLBACK on_fetch = NULL, on_cancel = NULL;
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += timeout ? atoi(timeout) : 60;

    pthread_mutex_lock(&mu);
    struct root *r = root_of(p);
    if (r && r->fetch)
    {
        info.ConnectionKey = t.root_key = r->key;
        info.CallbackContext = r->context;
        info.SyncRootFileId = r->file_id;
        info.TransferKey = t.key = ++last_key;
        info.RequestKey = ++last_key;
        on_fetch = r->fetch;
        on_cancel = r->cancel;
        t.next = transfers;
        transfers = &t;
    }
    pthread_mutex_unlock(&mu);
    if (!on_fetch)
    {
        free(wide);
        return HR(ERROR_CLOUD_FILE_PROVIDER_NOT_RUNNING);
    }
    on_fetch(&info, NULL); /* the program reads no fetch parameters */

    pthread_mutex_lock(&mu);
    while (t.state == PENDING && pthread_cond_timedwait(&arrived, &mu, &until) == 0) {}
    for (struct transfer **at = &transfers; *at; at = &(*at)->next)
        if (*at == &t)
        {
            *at = t.next;
            break;
        }
    pthread_mutex_unlock(&mu);
    if (t.state == PENDING && on_cancel) on_cancel(&info, NULL);
    free(wide);
    return t.state == DONE ? S_OK : t.state == FAILED ? HR(ERROR_CLOUD_FILE_UNSUCCESSFUL) : HR(ERROR_CLOUD_FILE_REQUEST_TIMEOUT);
}

/* A file that holds its data is done at once; an online-only one is fetched, keeping its times. */
int32_t CfHydratePlaceholder(intptr_t h, int64_t offset, int64_t length, int32_t flags, void *overlapped)
{
    int32_t hr;
    struct stat st;
    char *p = handle_path(h, 1, &hr);
    if (!p) return hr;
    if (stat(p, &st) != 0) hr = hr_errno();
    else if (get_state(p, X_ONLINE) && (st.st_size == 0 || (hr = fetch(p, &st)) == S_OK))
    {
        struct timespec times[2] = { st.st_atim, st.st_mtim };
        utimensat(AT_FDCWD, p, times, 0);
        set_state(p, X_ONLINE, 0);
    }
    free(p);
    return hr;
}

typedef struct
{
    uint32_t StructSize;
    int32_t Type;
    int64_t ConnectionKey, TransferKey;
    const void *CorrelationVector, *SyncStatus;
    int64_t RequestKey;
} CF_OPERATION_INFO;

typedef struct
{
    uint32_t ParamSize;
    struct
    {
        int32_t Flags, CompletionStatus;
        const void *Buffer;
        int64_t Offset, Length;
    } TransferData;
} CF_OPERATION_PARAMETERS;

#define CF_OPERATION_TYPE_TRANSFER_DATA 0

/* TRANSFER_DATA for a pending fetch: a failure status ends it as failed; else the data is written
 * in 4 KiB blocks, but for the range that ends the file, and the last byte completes it. */
int32_t CfExecute(const CF_OPERATION_INFO *op, const CF_OPERATION_PARAMETERS *params)
{
    int64_t offset = params->TransferData.Offset, length = params->TransferData.Length;
    int32_t hr = HR(ERROR_CLOUD_FILE_INVALID_REQUEST);
    struct transfer *t;
    if (op->Type != CF_OPERATION_TYPE_TRANSFER_DATA) return E_INVALIDARG;
    pthread_mutex_lock(&mu);
    for (t = transfers; t && !(t->key == op->TransferKey && t->root_key == op->ConnectionKey); t = t->next) {}
    if (!t || t->state != PENDING) {}
    else if (params->TransferData.CompletionStatus != 0)
    {
        t->state = FAILED;
        hr = S_OK;
    }
    else if (offset % 4096 == 0 && offset + length <= t->size && (length % 4096 == 0 || offset + length == t->size))
    {
        int fd = open(t->path, O_WRONLY);
        if (fd >= 0 && pwrite(fd, params->TransferData.Buffer, length, offset) == length)
        {
            hr = S_OK;
            if ((t->received += length) >= t->size) t->state = DONE;
        }
        else hr = hr_errno();
        if (fd >= 0) close(fd);
    }
    pthread_cond_broadcast(&arrived);
    pthread_mutex_unlock(&mu);
    return hr;
}
