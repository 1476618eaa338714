/* Stand-in for Windows Credential Manager (advapi32.dll: CredReadW, CredWriteW, CredDeleteW,
 * CredFree) so that Toolkit720's StockWebCredentials runs under Mono on Linux. Built as
 * libadvapi32.so (see build.sh), found by Mono beside the exe or through a dllmap.
 *
 * Written from the P/Invoke declarations in src/StockWebCredentials.cs: strings are UTF-16
 * (CharSet.Unicode, 2-byte units), the CREDENTIALW layout is the 64-bit one, BOOL is 4 bytes, and
 * failures set errno to the Windows error code (Mono's SetLastError reads errno), e.g. 1168
 * ERROR_NOT_FOUND. Entries live in one file, TOOLKIT720_CREDENTIAL_STORE or
 * ~/.local/share/720Toolkit/credentials.bin (mode 0600, not encrypted), so a restart sees them.
 * Attributes are not kept. */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_DATA 13
#define ERROR_WRITE_FAULT 29
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_FLAGS 1004
#define ERROR_NOT_FOUND 1168
#define CRED_MAX_CREDENTIAL_BLOB_SIZE (5 * 512)
#define NO_STRING 0xFFFFFFFFu
#define EXPORT __attribute__((visibility("default")))

typedef uint16_t WCHAR;
typedef int32_t BOOL;
typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;
typedef struct {
    uint32_t Flags, Type;
    WCHAR *TargetName, *Comment;
    FILETIME LastWritten;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist, AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias, *UserName;
} CREDENTIALW;

/* One stored entry; each field is its bytes (UTF-16 without terminator for strings), NULL when absent. */
enum { TARGET, COMMENT, ALIAS, USER, BLOB, FIELDS };
typedef struct {
    uint32_t type, persist, flags;
    uint64_t written;
    uint32_t size[FIELDS];
    uint8_t *data[FIELDS];
} Entry;

static const char Magic[8] = "T720CRD1";
static pthread_mutex_t Lock = PTHREAD_MUTEX_INITIALIZER;

static BOOL fail(int code) { errno = code; return 0; }

static size_t wlen(const WCHAR *s) { size_t n = 0; while (s[n]) n++; return n; }

static int same_target(const Entry *e, const WCHAR *target, uint32_t type) {
    size_t n = wlen(target);
    if (e->type != type || !e->data[TARGET] || e->size[TARGET] != n * 2) return 0;
    for (size_t i = 0; i < n; i++) {
        WCHAR a, b;
        memcpy(&a, e->data[TARGET] + 2 * i, 2);
        b = target[i];
        if (a >= 'A' && a <= 'Z') a += 32;
        if (b >= 'A' && b <= 'Z') b += 32;
        if (a != b) return 0;
    }
    return 1;
}

static void store_path(char *path, size_t size) {
    const char *set = getenv("TOOLKIT720_CREDENTIAL_STORE"), *home = getenv("HOME");
    if (set && *set) snprintf(path, size, "%s", set);
    else snprintf(path, size, "%s/.local/share/720Toolkit/credentials.bin", home ? home : ".");
}

static void make_parents(const char *path) {
    char dir[4096];
    snprintf(dir, sizeof dir, "%s", path);
    for (char *p = dir + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(dir, 0700); *p = '/'; }
}

static void free_entries(Entry *list, size_t count) {
    for (size_t i = 0; i < count; i++)
        for (int f = 0; f < FIELDS; f++) free(list[i].data[f]);
    free(list);
}

/* Reads every entry; a missing file is an empty store. Returns 0 or a Windows error code. */
static int load(const char *path, Entry **out, size_t *count) {
    *out = NULL; *count = 0;
    FILE *file = fopen(path, "rb");
    if (!file) return errno == ENOENT ? 0 : ERROR_INVALID_DATA;
    char magic[8];
    int error = fread(magic, 1, 8, file) == 8 && !memcmp(magic, Magic, 8) ? 0 : ERROR_INVALID_DATA;
    Entry e;
    while (!error && fread(&e.type, 4, 1, file) == 1) {
        memset(e.data, 0, sizeof e.data);
        if (fread(&e.persist, 4, 1, file) != 1 || fread(&e.flags, 4, 1, file) != 1 ||
            fread(&e.written, 8, 1, file) != 1 || fread(e.size, 4, FIELDS, file) != FIELDS) { error = ERROR_INVALID_DATA; break; }
        for (int f = 0; f < FIELDS && !error; f++) {
            if (e.size[f] == NO_STRING) continue;
            if (e.size[f] > 65536 || !(e.data[f] = malloc(e.size[f] + 1)) ||
                fread(e.data[f], 1, e.size[f], file) != e.size[f]) error = ERROR_INVALID_DATA;
        }
        Entry *grown = error ? NULL : realloc(*out, (*count + 1) * sizeof(Entry));
        if (!grown) { for (int f = 0; f < FIELDS; f++) free(e.data[f]); error = error ? error : ERROR_NOT_ENOUGH_MEMORY; break; }
        *out = grown;
        (*out)[(*count)++] = e;
    }
    fclose(file);
    if (error) { free_entries(*out, *count); *out = NULL; *count = 0; }
    return error;
}

/* Writes every entry to a temporary file and renames it over the store. */
static int save(const char *path, const Entry *list, size_t count) {
    char temp[4200];
    snprintf(temp, sizeof temp, "%s.tmp", path);
    int fd = open(temp, O_WRONLY | O_CREAT | O_TRUNC, 0600);
    FILE *file = fd < 0 ? NULL : fdopen(fd, "wb");
    if (!file) { if (fd >= 0) close(fd); return ERROR_WRITE_FAULT; }
    int ok = fwrite(Magic, 1, 8, file) == 8;
    for (size_t i = 0; ok && i < count; i++) {
        const Entry *e = &list[i];
        ok = fwrite(&e->type, 4, 1, file) && fwrite(&e->persist, 4, 1, file) && fwrite(&e->flags, 4, 1, file) &&
             fwrite(&e->written, 8, 1, file) && fwrite(e->size, 4, FIELDS, file) == FIELDS;
        for (int f = 0; ok && f < FIELDS; f++)
            if (e->size[f] != NO_STRING && e->size[f]) ok = fwrite(e->data[f], 1, e->size[f], file) == e->size[f];
    }
    ok = fflush(file) == 0 && fsync(fileno(file)) == 0 && ok;
    ok = fclose(file) == 0 && ok;
    if (!ok || rename(temp, path) != 0) { unlink(temp); return ERROR_WRITE_FAULT; }
    return 0;
}

/* Runs one read-modify-write under the process mutex and a lock file shared with other processes. */
typedef int (*Action)(const char *path, void *arg);
static BOOL locked(Action action, void *arg) {
    char path[4096], lockname[4200];
    store_path(path, sizeof path);
    make_parents(path);
    snprintf(lockname, sizeof lockname, "%s.lock", path);
    pthread_mutex_lock(&Lock);
    int fd = open(lockname, O_RDWR | O_CREAT, 0600);
    if (fd >= 0) flock(fd, LOCK_EX);
    int error = action(path, arg);
    if (fd >= 0) close(fd);
    pthread_mutex_unlock(&Lock);
    return error ? fail(error) : 1;
}

static int copy_field(Entry *e, int f, const void *source, size_t bytes) {
    if (!source) { e->size[f] = NO_STRING; return 0; }
    e->size[f] = (uint32_t)bytes;
    e->data[f] = malloc(bytes + 1);
    if (!e->data[f]) return ERROR_NOT_ENOUGH_MEMORY;
    memcpy(e->data[f], source, bytes);
    return 0;
}

struct Query { const WCHAR *target; uint32_t type; CREDENTIALW **out; const CREDENTIALW *in; };

static int do_read(const char *path, void *arg) {
    struct Query *q = arg;
    Entry *list; size_t count;
    int error = load(path, &list, &count);
    if (error) return error;
    const Entry *e = NULL;
    for (size_t i = 0; i < count && !e; i++) if (same_target(&list[i], q->target, q->type)) e = &list[i];
    if (!e) { free_entries(list, count); return ERROR_NOT_FOUND; }
    /* One block: the struct, then the blob, then each string with its terminator; CredFree frees it. */
    size_t total = sizeof(CREDENTIALW);
    for (int f = 0; f < FIELDS; f++) if (e->size[f] != NO_STRING) total += e->size[f] + 2;
    uint8_t *block = calloc(1, total), *at = block + sizeof(CREDENTIALW);
    if (!block) { free_entries(list, count); return ERROR_NOT_ENOUGH_MEMORY; }
    CREDENTIALW *c = (CREDENTIALW *)block;
    uint8_t *where[FIELDS];
    for (int f = 0; f < FIELDS; f++) {
        where[f] = NULL;
        if (e->size[f] == NO_STRING) continue;
        where[f] = at;
        memcpy(at, e->data[f], e->size[f]);
        at += e->size[f] + 2;
    }
    c->Flags = e->flags; c->Type = e->type; c->Persist = e->persist;
    c->LastWritten.dwLowDateTime = (uint32_t)e->written; c->LastWritten.dwHighDateTime = (uint32_t)(e->written >> 32);
    c->TargetName = (WCHAR *)where[TARGET]; c->Comment = (WCHAR *)where[COMMENT];
    c->TargetAlias = (WCHAR *)where[ALIAS]; c->UserName = (WCHAR *)where[USER];
    c->CredentialBlobSize = e->size[BLOB] == NO_STRING ? 0 : e->size[BLOB];
    c->CredentialBlob = c->CredentialBlobSize ? where[BLOB] : NULL;
    *q->out = c;
    free_entries(list, count);
    return 0;
}

static int do_write(const char *path, void *arg) {
    struct Query *q = arg;
    const CREDENTIALW *c = q->in;
    Entry *list; size_t count;
    int error = load(path, &list, &count);
    if (error) return error;
    Entry e = { .type = c->Type, .persist = c->Persist, .flags = c->Flags };
    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    e.written = ((uint64_t)now.tv_sec + 11644473600ull) * 10000000ull + (uint64_t)now.tv_nsec / 100;
    error = copy_field(&e, TARGET, c->TargetName, wlen(c->TargetName) * 2);
    if (!error) error = copy_field(&e, COMMENT, c->Comment, c->Comment ? wlen(c->Comment) * 2 : 0);
    if (!error) error = copy_field(&e, ALIAS, c->TargetAlias, c->TargetAlias ? wlen(c->TargetAlias) * 2 : 0);
    if (!error) error = copy_field(&e, USER, c->UserName, c->UserName ? wlen(c->UserName) * 2 : 0);
    if (!error) error = copy_field(&e, BLOB, c->CredentialBlobSize ? c->CredentialBlob : NULL, c->CredentialBlobSize);
    size_t slot = count;
    for (size_t i = 0; i < count; i++) if (same_target(&list[i], c->TargetName, c->Type)) slot = i;
    Entry *grown = error || slot < count ? list : realloc(list, (count + 1) * sizeof(Entry));
    if (!error && !grown) error = ERROR_NOT_ENOUGH_MEMORY;
    if (error) {
        for (int f = 0; f < FIELDS; f++) free(e.data[f]);
        free_entries(list, count);
        return error;
    }
    list = grown;
    if (slot < count) for (int f = 0; f < FIELDS; f++) free(list[slot].data[f]);
    else count++;
    list[slot] = e;
    error = save(path, list, count);
    free_entries(list, count);
    return error;
}

static int do_delete(const char *path, void *arg) {
    struct Query *q = arg;
    Entry *list; size_t count;
    int error = load(path, &list, &count);
    if (error) return error;
    size_t i = 0;
    while (i < count && !same_target(&list[i], q->target, q->type)) i++;
    if (i == count) error = ERROR_NOT_FOUND;
    else {
        for (int f = 0; f < FIELDS; f++) free(list[i].data[f]);
        memmove(&list[i], &list[i + 1], (count - i - 1) * sizeof(Entry));
        error = save(path, list, --count);
    }
    free_entries(list, count);
    return error;
}

EXPORT BOOL CredReadW(const WCHAR *target, uint32_t type, uint32_t flags, CREDENTIALW **credential) {
    if (!target || !credential || !type) return fail(ERROR_INVALID_PARAMETER);
    if (flags) return fail(ERROR_INVALID_FLAGS);
    struct Query q = { target, type, credential, NULL };
    return locked(do_read, &q);
}

EXPORT BOOL CredWriteW(const CREDENTIALW *credential, uint32_t flags) {
    if (!credential || !credential->TargetName || !credential->Type || credential->Persist < 1 || credential->Persist > 3 ||
        credential->CredentialBlobSize > CRED_MAX_CREDENTIAL_BLOB_SIZE || (credential->CredentialBlobSize && !credential->CredentialBlob))
        return fail(ERROR_INVALID_PARAMETER);
    if (flags) return fail(ERROR_INVALID_FLAGS);
    struct Query q = { credential->TargetName, credential->Type, NULL, credential };
    return locked(do_write, &q);
}

EXPORT BOOL CredDeleteW(const WCHAR *target, uint32_t type, uint32_t flags) {
    if (!target || !type) return fail(ERROR_INVALID_PARAMETER);
    if (flags) return fail(ERROR_INVALID_FLAGS);
    struct Query q = { target, type, NULL, NULL };
    return locked(do_delete, &q);
}

EXPORT void CredFree(void *buffer) { free(buffer); }
