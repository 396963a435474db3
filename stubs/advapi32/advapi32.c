/*
 * Stand-in for the Windows Credential Manager (advapi32 CredWrite, CredRead, CredDelete,
 * CredFree) on machines without Windows. Built as libadvapi32.dll.so and found through
 * LD_LIBRARY_PATH, so WindowsCredentialStore runs unchanged. Credentials are kept in one file
 * (ADVAPI32_CREDENTIAL_FILE, else ~/.advapi32-credentials), one per line as
 * "type<TAB>hex(UTF-16 target)<TAB>hex(blob)", so every process of the user sees the same
 * secrets. Strings are UTF-16, as .NET marshals CharSet.Unicode.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <unistd.h>

typedef struct {
    uint32_t low, high;
} FILETIME;

typedef struct {
    uint32_t Flags;
    int32_t Type;
    uint16_t *TargetName;
    uint16_t *Comment;
    FILETIME LastWritten;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist;
    uint32_t AttributeCount;
    void *Attributes;
    uint16_t *TargetAlias;
    uint16_t *UserName;
} CREDENTIAL;

typedef struct {
    int type;
    char *target; /* hex */
    char *blob;   /* hex */
} entry;

static const char *store_path(void)
{
    static char path[4096];
    const char *env = getenv("ADVAPI32_CREDENTIAL_FILE");
    if (env && *env) return env;
    const char *home = getenv("HOME");
    snprintf(path, sizeof path, "%s/.advapi32-credentials", home ? home : "/tmp");
    return path;
}

static char *to_hex(const uint8_t *data, size_t len)
{
    char *out = malloc(len * 2 + 1);
    for (size_t i = 0; i < len; i++) sprintf(out + i * 2, "%02x", data[i]);
    out[len * 2] = '\0';
    return out;
}

static size_t from_hex(const char *hex, uint8_t *out)
{
    size_t n = strlen(hex) / 2;
    for (size_t i = 0; i < n; i++) {
        unsigned v;
        sscanf(hex + i * 2, "%2x", &v);
        out[i] = (uint8_t)v;
    }
    return n;
}

static size_t wlen(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

/* Reads every entry of the locked file; returns the count. */
static size_t load(FILE *f, entry **entries)
{
    size_t n = 0, cap = 0;
    char *line = NULL;
    size_t linecap = 0;
    *entries = NULL;
    rewind(f);
    while (getline(&line, &linecap, f) > 0) {
        char *t1 = strchr(line, '\t');
        char *t2 = t1 ? strchr(t1 + 1, '\t') : NULL;
        if (!t2) continue;
        *t1 = *t2 = '\0';
        t2[1 + strcspn(t2 + 1, "\r\n")] = '\0';
        if (n == cap) *entries = realloc(*entries, (cap = cap ? cap * 2 : 8) * sizeof(entry));
        (*entries)[n].type = atoi(line);
        (*entries)[n].target = strdup(t1 + 1);
        (*entries)[n].blob = strdup(t2 + 1);
        n++;
    }
    free(line);
    return n;
}

static int save(FILE *f, entry *entries, size_t n)
{
    if (ftruncate(fileno(f), 0) != 0) return 0;
    rewind(f);
    for (size_t i = 0; i < n; i++)
        if (entries[i].target)
            fprintf(f, "%d\t%s\t%s\n", entries[i].type, entries[i].target, entries[i].blob);
    return fflush(f) == 0 && fsync(fileno(f)) == 0;
}

static void release(entry *entries, size_t n)
{
    for (size_t i = 0; i < n; i++) {
        free(entries[i].target);
        free(entries[i].blob);
    }
    free(entries);
}

static FILE *open_locked(void)
{
    int fd = open(store_path(), O_RDWR | O_CREAT, 0600);
    if (fd < 0) return NULL;
    flock(fd, LOCK_EX);
    return fdopen(fd, "r+");
}

static long find(entry *entries, size_t n, int type, const char *target)
{
    for (size_t i = 0; i < n; i++)
        if (entries[i].target && entries[i].type == type && strcmp(entries[i].target, target) == 0)
            return (long)i;
    return -1;
}

/* Opens and locks the store, reads it and finds the entry of this UTF-16 target; -1 when absent.
 * The caller releases the entries and closes the file. */
static long lookup(const uint16_t *target, int type, FILE **f, entry **entries, size_t *n)
{
    *f = open_locked();
    if (!*f) return -1;
    *n = load(*f, entries);
    char *key = to_hex((const uint8_t *)target, wlen(target) * 2);
    long i = find(*entries, *n, type, key);
    free(key);
    if (i < 0) errno = ENOENT;
    return i;
}

int CredWrite(CREDENTIAL *cred, uint32_t flags)
{
    (void)flags;
    if (!cred || !cred->TargetName) { errno = EINVAL; return 0; }
    FILE *f = open_locked();
    if (!f) return 0;
    entry *entries;
    size_t n = load(f, &entries);
    char *target = to_hex((const uint8_t *)cred->TargetName, wlen(cred->TargetName) * 2);
    char *blob = to_hex(cred->CredentialBlob, cred->CredentialBlob ? cred->CredentialBlobSize : 0);
    long i = find(entries, n, cred->Type, target);
    if (i >= 0) {
        free(entries[i].blob);
        free(target);
        entries[i].blob = blob;
    } else {
        entries = realloc(entries, (n + 1) * sizeof(entry));
        entries[n].type = cred->Type;
        entries[n].target = target;
        entries[n].blob = blob;
        n++;
    }
    int ok = save(f, entries, n);
    release(entries, n);
    fclose(f);
    return ok;
}

int CredRead(const uint16_t *target, int type, int flags, CREDENTIAL **out)
{
    (void)flags;
    *out = NULL;
    if (!target) { errno = EINVAL; return 0; }
    FILE *f;
    entry *entries;
    size_t n;
    long i = lookup(target, type, &f, &entries, &n);
    if (!f) return 0;
    size_t tlen = wlen(target);
    int ok = 0;
    if (i >= 0) {
        /* One block holds the struct, the target and the blob, so CredFree frees it all. */
        size_t blen = strlen(entries[i].blob) / 2;
        uint8_t *block = calloc(1, sizeof(CREDENTIAL) + (tlen + 1) * 2 + blen);
        CREDENTIAL *cred = (CREDENTIAL *)block;
        cred->Type = type;
        cred->TargetName = (uint16_t *)(block + sizeof(CREDENTIAL));
        memcpy(cred->TargetName, target, tlen * 2);
        cred->CredentialBlob = block + sizeof(CREDENTIAL) + (tlen + 1) * 2;
        cred->CredentialBlobSize = (uint32_t)from_hex(entries[i].blob, cred->CredentialBlob);
        if (blen == 0) cred->CredentialBlob = NULL;
        *out = cred;
        ok = 1;
    }
    release(entries, n);
    fclose(f);
    return ok;
}

/* UTF-8 to UTF-16, for the one entry point that is declared without CharSet.Unicode. */
static uint16_t *widen(const char *s)
{
    const unsigned char *p = (const unsigned char *)s;
    uint16_t *out = malloc((strlen(s) + 1) * sizeof(uint16_t)), *o = out;
    while (*p) {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra ? 0x3F >> extra : 0x7F;
        while (extra-- && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            *o++ = (uint16_t)(0xD800 | (c >> 10));
            *o++ = (uint16_t)(0xDC00 | (c & 0x3FF));
        } else {
            *o++ = (uint16_t)c;
        }
    }
    *o = 0;
    return out;
}

/* Declared without CharSet.Unicode, so the target arrives as an ANSI (UTF-8) string, as the
 * Windows CredDeleteA receives it. */
int CredDelete(const char *target_ansi, int type, int flags)
{
    (void)flags;
    if (!target_ansi) { errno = EINVAL; return 0; }
    FILE *f;
    entry *entries;
    size_t n;
    uint16_t *target = widen(target_ansi);
    long i = lookup(target, type, &f, &entries, &n);
    free(target);
    if (!f) return 0;
    int ok = 0;
    if (i >= 0) {
        free(entries[i].target);
        entries[i].target = NULL;
        ok = save(f, entries, n);
    }
    release(entries, n);
    fclose(f);
    return ok;
}

void CredFree(void *buffer)
{
    free(buffer);
}
