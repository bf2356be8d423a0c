/*
 * Stand-in for Windows' mpr.dll and netapi32.dll, for running LANtester under Mono on Linux.
 * It is not Windows networking: it plays the file server the way Mono with MONO_IOMAP=all sees
 * one, where \\host\share is the folder /host/share. Only the calls NetShare makes are here.
 *
 * Settings (environment):
 *   WINNET_USER, WINNET_PASSWORD  the only credentials WNetAddConnection2W accepts
 *   WINNET_DRIVES                 mapped drives for WNetGetConnectionW, e.g. Z:=\\localhost\share
 *                                 (several separated by ';')
 *
 * Strings are UTF-16, as Mono marshals CharSet.Unicode.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

#define NO_ERROR 0
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_BAD_NETPATH 53
#define ERROR_BAD_NET_NAME 67
#define ERROR_INVALID_LEVEL 124
#define ERROR_MORE_DATA 234
#define ERROR_LOGON_FAILURE 1326
#define ERROR_NOT_CONNECTED 2250
#define STYPE_DISKTREE 0

typedef uint16_t wchar16;
typedef uint32_t DWORD;

typedef struct {
    DWORD dwScope, dwType, dwDisplayType, dwUsage;
    wchar16 *lpLocalName, *lpRemoteName, *lpComment, *lpProvider;
} NETRESOURCEW;

typedef struct {
    wchar16 *shi1_netname;
    DWORD shi1_type;
    wchar16 *shi1_remark;
} SHARE_INFO_1;

/* ---- UTF-16 <-> UTF-8 ---- */

static char *to_utf8(const wchar16 *s)
{
    static const wchar16 none[1] = { 0 };
    size_t n = 0, o = 0;
    if (!s) s = none;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1);
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[o++] = (char)(0xF0 | c >> 18); out[o++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[o++] = (char)(0x80 | (c >> 6 & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[o] = 0;
    return out;
}

/* Writes UTF-8 text s as UTF-16 into out (room for at least strlen(s) + 1 units); returns the units written, without the 0. */
static size_t utf8_to16(const char *s, wchar16 *out)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t o = 0;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 0x07) << 18; c |= (*p++ & 0x3F) << 12; c |= (*p++ & 0x3F) << 6; c |= *p++ & 0x3F; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12; c |= (*p++ & 0x3F) << 6; c |= *p++ & 0x3F; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6; c |= *p++ & 0x3F; }
        if (c >= 0x10000) { c -= 0x10000; out[o++] = (wchar16)(0xD800 + (c >> 10)); out[o++] = (wchar16)(0xDC00 + (c & 0x3FF)); }
        else out[o++] = (wchar16)c;
    }
    out[o] = 0;
    return o;
}

/* \\host\share (or host\share) as the folder /host/share, with forward slashes. */
static char *unc_to_folder(const wchar16 *unc)
{
    char *u = to_utf8(unc);
    if (!u) return NULL;
    const char *p = u;
    while (*p == '\\' || *p == '/') p++;
    char *path = malloc(strlen(p) + 2);
    if (path) {
        path[0] = '/';
        strcpy(path + 1, p);
        for (char *c = path; *c; c++) if (*c == '\\') *c = '/';
        size_t len = strlen(path);
        while (len > 1 && path[len - 1] == '/') path[--len] = 0;
    }
    free(u);
    return path;
}

static int is_folder(const char *path)
{
    struct stat st;
    return path && stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

/* ---- mpr.dll ---- */

/* Connections made with WNetAddConnection2W: their share folders. */
static char **connections;
static size_t connection_count;

static int same_text(const char *a, const char *b) { return strcmp(a ? a : "", b ? b : "") == 0; }

DWORD WNetAddConnection2W(NETRESOURCEW *resource, const wchar16 *password, const wchar16 *user, DWORD flags)
{
    (void)flags;
    char *folder = unc_to_folder(resource->lpRemoteName);
    if (!is_folder(folder)) { free(folder); return ERROR_BAD_NET_NAME; }

    char *u = to_utf8(user), *pw = to_utf8(password);
    int ok = same_text(u, getenv("WINNET_USER")) && same_text(pw, getenv("WINNET_PASSWORD"));
    free(u);
    free(pw);
    if (!ok) { free(folder); return ERROR_LOGON_FAILURE; }

    char **grown = realloc(connections, (connection_count + 1) * sizeof *connections);
    if (!grown) { free(folder); return ERROR_NOT_ENOUGH_MEMORY; }
    connections = grown;
    connections[connection_count++] = folder;
    return NO_ERROR;
}

DWORD WNetCancelConnection2W(const wchar16 *name, DWORD flags, int force)
{
    (void)flags;
    (void)force;
    char *folder = unc_to_folder(name);
    DWORD rc = ERROR_NOT_CONNECTED;
    for (size_t i = 0; folder && i < connection_count; i++) {
        if (strcmp(connections[i], folder) == 0) {
            free(connections[i]);
            connections[i] = connections[--connection_count];
            rc = NO_ERROR;
            break;
        }
    }
    free(folder);
    return rc;
}

DWORD WNetGetConnectionW(const wchar16 *local_name, wchar16 *remote_name, DWORD *length)
{
    char *drive = to_utf8(local_name);
    const char *drives = getenv("WINNET_DRIVES");
    size_t dlen = drive ? strlen(drive) : 0;
    DWORD rc = ERROR_NOT_CONNECTED;
    for (const char *p = drives; dlen && p && *p; ) {
        const char *end = strchr(p, ';');
        size_t len = end ? (size_t)(end - p) : strlen(p);
        if (len > dlen && strncasecmp(p, drive, dlen) == 0 && p[dlen] == '=') {
            size_t unc_len = len - dlen - 1;
            char *unc = malloc(unc_len + 1);
            wchar16 *wide = malloc((unc_len + 1) * sizeof *wide);
            if (!unc || !wide) { free(unc); free(wide); rc = ERROR_NOT_ENOUGH_MEMORY; break; }
            memcpy(unc, p + dlen + 1, unc_len);
            unc[unc_len] = 0;
            size_t needed = utf8_to16(unc, wide) + 1;
            if (*length < needed) { *length = (DWORD)needed; rc = ERROR_MORE_DATA; }
            else { memcpy(remote_name, wide, needed * sizeof *wide); rc = NO_ERROR; }
            free(unc);
            free(wide);
            break;
        }
        p = end ? end + 1 : NULL;
    }
    free(drive);
    return rc;
}

/* ---- netapi32.dll ---- */

/* A sub-folder of the host folder, other than . and .. */
static int is_share(const char *host, const char *name)
{
    char path[4096];
    if (strcmp(name, ".") == 0 || strcmp(name, "..") == 0) return 0;
    snprintf(path, sizeof path, "%s/%s", host, name);
    return is_folder(path);
}

/* Level 1 only: the sub-folders of /host as disk shares, in one block that NetApiBufferFree frees. */
DWORD NetShareEnum(const wchar16 *server, DWORD level, unsigned char **buffer, DWORD max_length,
                   DWORD *entries_read, DWORD *total_entries, DWORD *resume_handle)
{
    (void)max_length;
    (void)resume_handle;
    *buffer = NULL;
    *entries_read = *total_entries = 0;
    if (level != 1) return ERROR_INVALID_LEVEL;

    char *host = unc_to_folder(server);
    DIR *dir = is_folder(host) ? opendir(host) : NULL;
    if (!dir) { free(host); return ERROR_BAD_NETPATH; }

    /* First pass: count the folders and the room their names need. */
    size_t count = 0, chars = 0;
    struct dirent *entry;
    while ((entry = readdir(dir)) != NULL) {
        if (!is_share(host, entry->d_name)) continue;
        count++;
        chars += strlen(entry->d_name) + 2;
    }

    SHARE_INFO_1 *infos = calloc(1, count * sizeof *infos + chars * sizeof(wchar16) + sizeof(wchar16));
    if (!infos) { closedir(dir); free(host); return ERROR_NOT_ENOUGH_MEMORY; }
    wchar16 *text = (wchar16 *)(infos + count);
    wchar16 *empty = text + chars;

    rewinddir(dir);
    size_t n = 0;
    while (n < count && (entry = readdir(dir)) != NULL) {
        if (!is_share(host, entry->d_name)) continue;
        infos[n].shi1_netname = text;
        infos[n].shi1_type = STYPE_DISKTREE;
        infos[n].shi1_remark = empty;
        text += utf8_to16(entry->d_name, text) + 1;
        n++;
    }
    closedir(dir);
    free(host);

    *buffer = (unsigned char *)infos;
    *entries_read = *total_entries = (DWORD)n;
    return NO_ERROR;
}

DWORD NetApiBufferFree(void *buffer)
{
    free(buffer);
    return NO_ERROR;
}
