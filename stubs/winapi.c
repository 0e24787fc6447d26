/* Stand-in for the Windows DLL functions (kernel32, mpr, shell32, user32) that the program's jobs
 * reach under Mono on Linux. Each does the plain Linux equivalent; Mono maps the DLL names here
 * through the <dllmap> entries that stubs/setup.sh adds to /etc/mono/config. Strings are UTF-16, as
 * Mono marshals CharSet.Unicode. Built by stubs/setup.sh with gcc into /usr/local/lib/libmilenexwin.so. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>

typedef uint16_t wchar16;
typedef int BOOL;

static void to_utf8(const wchar16 *s, char *out, size_t size) {
    size_t n = 0;
    for (; s && *s && n + 4 < size; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 0x3F); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

/* Returns the UTF-16 length written (without the terminator), or -1 when it does not fit. */
static int to_utf16(const char *s, wchar16 *out, int size) {
    int n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = ((c & 7) << 18) | ((p[0] & 0x3F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0) { c = ((c & 0xF) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = ((c & 0x1F) << 6) | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) { if (n + 2 >= size) return -1; if (out) { out[n] = 0xD800 + ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF); } n += 2; }
        else { if (n + 1 >= size) return -1; if (out) out[n] = (wchar16)c; n++; }
    }
    if (out) out[n] = 0;
    return n;
}

/* ---- kernel32: volumes ---- */

/* Mount point of the existing part of a path, with a trailing slash like Windows' "C:\". */
static int mount_point(const char *path, char *out, size_t size) {
    char current[4096]; struct stat st, up;
    snprintf(current, sizeof current, "%s", path);
    while (stat(current, &st) != 0) { char *slash = strrchr(current, '/'); if (!slash || slash == current) { strcpy(current, "/"); if (stat(current, &st) != 0) return 0; break; } *slash = 0; }
    if (!S_ISDIR(st.st_mode)) { char *slash = strrchr(current, '/'); if (slash == current) current[1] = 0; else if (slash) *slash = 0; stat(current, &st); }
    while (strcmp(current, "/") != 0) {
        char parent[4096]; snprintf(parent, sizeof parent, "%s", current);
        char *slash = strrchr(parent, '/'); if (slash == parent) parent[1] = 0; else *slash = 0;
        if (stat(parent, &up) != 0 || up.st_dev != st.st_dev) break;
        strcpy(current, parent);
    }
    snprintf(out, size, "%s%s", current, strcmp(current, "/") == 0 ? "" : "/");
    return 1;
}

static void volume_name(const char *mount, char *out, size_t size) {
    struct stat st; stat(mount, &st);
    snprintf(out, size, "\\\\?\\Volume{%08x-0000-0000-0000-%012llx}\\", (unsigned)st.st_ino, (unsigned long long)st.st_dev);
}

/* Finds the mount point and file system type of a \\?\Volume{...}\ name, or of a plain path. */
static int resolve_volume(const char *name, char *mount, size_t size, char *fstype, size_t typesize) {
    if (strncmp(name, "\\\\?\\Volume{", 11) != 0) { if (!mount_point(name, mount, size)) return 0; if (fstype) fstype[0] = 0; return 1; }
    FILE *mounts = fopen("/proc/self/mounts", "r"); if (!mounts) return 0;
    char device[1024], dir[4096], type[256], rest[1024]; int found = 0;
    while (!found && fscanf(mounts, "%1023s %4095s %255s %1023[^\n]\n", device, dir, type, rest) == 4) {
        char candidate[4096], volume[128];
        snprintf(candidate, sizeof candidate, "%s%s", dir, strcmp(dir, "/") == 0 ? "" : "/");
        struct stat st; if (stat(candidate, &st) != 0) continue;
        char own[4096]; if (!mount_point(candidate, own, sizeof own) || strcmp(own, candidate) != 0) continue;
        volume_name(candidate, volume, sizeof volume);
        if (strcmp(volume, name) == 0) { snprintf(mount, size, "%s", candidate); if (fstype) snprintf(fstype, typesize, "%s", type); found = 1; }
    }
    fclose(mounts);
    return found;
}

BOOL GetVolumePathNameW(const wchar16 *file, wchar16 *volume, int length) {
    char path[4096], mount[4096]; to_utf8(file, path, sizeof path);
    return mount_point(path, mount, sizeof mount) && to_utf16(mount, volume, length) >= 0;
}

BOOL GetVolumeNameForVolumeMountPointW(const wchar16 *mount, wchar16 *name, int length) {
    char path[4096], volume[128]; struct stat st; to_utf8(mount, path, sizeof path);
    if (stat(path, &st) != 0) return 0;
    volume_name(path, volume, sizeof volume);
    return to_utf16(volume, name, length) >= 0;
}

BOOL GetVolumeInformationW(const wchar16 *root, wchar16 *label, int labelLength, uint32_t *serial, uint32_t *maxComponent, uint32_t *flags, wchar16 *fileSystem, int fileSystemLength) {
    char name[4096], mount[4096], type[256]; struct stat st; struct statvfs vfs;
    to_utf8(root, name, sizeof name);
    if (!resolve_volume(name, mount, sizeof mount, type, sizeof type) || stat(mount, &st) != 0 || statvfs(mount, &vfs) != 0) return 0;
    if (label && labelLength > 0) label[0] = 0;
    if (serial) *serial = (uint32_t)st.st_dev;
    if (maxComponent) *maxComponent = (uint32_t)vfs.f_namemax;
    if (flags) *flags = 0;
    return !fileSystem || to_utf16(type, fileSystem, fileSystemLength) >= 0;
}

BOOL GetDiskFreeSpaceExW(const wchar16 *folder, uint64_t *available, uint64_t *total, uint64_t *free) {
    char name[4096], mount[4096]; struct statvfs vfs;
    to_utf8(folder, name, sizeof name);
    if (!resolve_volume(name, mount, sizeof mount, NULL, 0) || statvfs(mount, &vfs) != 0) return 0;
    if (available) *available = (uint64_t)vfs.f_bavail * vfs.f_frsize;
    if (total) *total = (uint64_t)vfs.f_blocks * vfs.f_frsize;
    if (free) *free = (uint64_t)vfs.f_bfree * vfs.f_frsize;
    return 1;
}

/* ---- mpr: network connections, kept in a per-user state file of "local<TAB>remote" lines ---- */

typedef struct { int scope, type, displayType, usage; wchar16 *localName, *remoteName, *comment, *provider; } NetResource;

#define MAX_CONNECTIONS 64
static char locals[MAX_CONNECTIONS][64], remotes[MAX_CONNECTIONS][2048];

static void state_path(char *out, size_t size) { const char *home = getenv("HOME"); snprintf(out, size, "%s/.milenex-connections", home ? home : "/tmp"); }

static int load_connections(void) {
    char path[4096]; state_path(path, sizeof path); int count = 0;
    FILE *f = fopen(path, "r"); if (!f) return 0;
    char line[2200];
    while (count < MAX_CONNECTIONS && fgets(line, sizeof line, f)) {
        char *tab = strchr(line, '\t'); if (!tab) continue; *tab = 0; tab[1 + strcspn(tab + 1, "\n")] = 0;
        snprintf(locals[count], sizeof locals[count], "%s", line); snprintf(remotes[count], sizeof remotes[count], "%s", tab + 1); count++;
    }
    fclose(f); return count;
}

static void save_connections(int count) {
    char path[4096]; state_path(path, sizeof path);
    FILE *f = fopen(path, "w"); if (!f) return;
    for (int i = 0; i < count; i++) fprintf(f, "%s\t%s\n", locals[i], remotes[i]);
    fclose(f);
}

static int same_name(const char *a, const char *b) { return strcasecmp(a, b) == 0; }

int WNetAddConnection2W(NetResource *resource, const wchar16 *password, const wchar16 *user, int flags) {
    (void)password; (void)user; (void)flags;
    char local[64] = "", remote[2048]; to_utf8(resource->localName, local, sizeof local); to_utf8(resource->remoteName, remote, sizeof remote);
    if (!remote[0]) return 67; /* ERROR_BAD_NET_NAME */
    int count = load_connections();
    for (int i = 0; i < count; i++) {
        if (local[0] && same_name(locals[i], local)) return 85; /* ERROR_ALREADY_ASSIGNED */
        if (!local[0] && !locals[i][0] && same_name(remotes[i], remote)) return 0;
    }
    if (count == MAX_CONNECTIONS) return 8; /* ERROR_NOT_ENOUGH_MEMORY */
    snprintf(locals[count], sizeof locals[count], "%s", local); snprintf(remotes[count], sizeof remotes[count], "%s", remote);
    save_connections(count + 1);
    return 0;
}

/* A drive letter cancels its own mapping; a remote name cancels the connections made without one. */
int WNetCancelConnection2W(const wchar16 *name, int flags, BOOL force) {
    (void)flags; (void)force;
    char target[2048]; to_utf8(name, target, sizeof target);
    int count = load_connections(), kept = 0, removed = 0;
    for (int i = 0; i < count; i++) {
        int match = locals[i][0] ? same_name(locals[i], target) : same_name(remotes[i], target);
        if (match) { removed = 1; continue; }
        if (kept != i) { strcpy(locals[kept], locals[i]); strcpy(remotes[kept], remotes[i]); }
        kept++;
    }
    if (!removed) return 2250; /* ERROR_NOT_CONNECTED */
    save_connections(kept);
    return 0;
}

int WNetGetConnectionW(const wchar16 *local, wchar16 *remote, int *length) {
    char name[64]; to_utf8(local, name, sizeof name);
    int count = load_connections();
    for (int i = 0; i < count; i++) {
        if (!locals[i][0] || !same_name(locals[i], name)) continue;
        int needed = to_utf16(remotes[i], NULL, 1 << 30) + 1;
        if (needed > *length) { *length = needed; return 234; } /* ERROR_MORE_DATA */
        to_utf16(remotes[i], remote, *length);
        return 0;
    }
    return 2250;
}

/* ---- shell32 ---- */

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } Guid;

/* Only Downloads is known here: the XDG download folder. */
int SHGetKnownFolderPath(const Guid *id, uint32_t flags, void *token, wchar16 **path) {
    (void)flags; (void)token;
    static const Guid downloads = { 0x374DE290, 0x123F, 0x4565, { 0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B } };
    *path = NULL;
    if (memcmp(id, &downloads, sizeof downloads) != 0) return (int)0x80004005; /* E_FAIL */
    char folder[4096] = ""; const char *home = getenv("HOME"); if (!home) home = "/tmp";
    const char *xdg = getenv("XDG_DOWNLOAD_DIR");
    if (xdg && *xdg) snprintf(folder, sizeof folder, "%s", xdg);
    else {
        char dirs[4096], line[4096]; const char *config = getenv("XDG_CONFIG_HOME");
        if (config && *config) snprintf(dirs, sizeof dirs, "%s/user-dirs.dirs", config); else snprintf(dirs, sizeof dirs, "%s/.config/user-dirs.dirs", home);
        FILE *f = fopen(dirs, "r");
        while (f && fgets(line, sizeof line, f)) {
            if (strncmp(line, "XDG_DOWNLOAD_DIR=\"", 18) != 0) continue;
            char *value = line + 18; value[strcspn(value, "\"")] = 0;
            if (strncmp(value, "$HOME", 5) == 0) snprintf(folder, sizeof folder, "%s%s", home, value + 5); else snprintf(folder, sizeof folder, "%s", value);
        }
        if (f) fclose(f);
        if (!folder[0]) snprintf(folder, sizeof folder, "%s/Downloads", home);
    }
    int size = to_utf16(folder, NULL, 1 << 30) + 1;
    *path = malloc(size * sizeof(wchar16));
    if (!*path) return (int)0x8007000E; /* E_OUTOFMEMORY */
    to_utf16(folder, *path, size);
    return 0;
}

void SHChangeNotify(uint32_t eventId, uint32_t flags, void *item1, void *item2) { (void)eventId; (void)flags; (void)item1; (void)item2; }

/* ---- user32 ---- */

/* Moves on at every call, so the clipboard channels always re-read the clipboard through WinForms. */
uint32_t GetClipboardSequenceNumber(void) { static uint32_t sequence; return __sync_add_and_fetch(&sequence, 1); }
BOOL IsClipboardFormatAvailable(uint32_t format) { (void)format; return 0; }
void *OpenInputDesktop(uint32_t flags, BOOL inherit, uint32_t access) { (void)flags; (void)inherit; (void)access; return (void *)1; }
BOOL CloseDesktop(void *desktop) { return desktop != NULL; }
/* The only desktop is "Default"; kind 2 is UOI_NAME and the sizes are in bytes. */
BOOL GetUserObjectInformationW(void *desktop, int kind, wchar16 *text, int bytes, int *needed) {
    if (!desktop || kind != 2) return 0;
    *needed = (int)sizeof(wchar16) * 8;
    return bytes >= *needed && to_utf16("Default", text, bytes / (int)sizeof(wchar16)) >= 0;
}
BOOL SetForegroundWindow(void *window) { return window != NULL; }
BOOL ShowWindow(void *window, int command) { (void)window; (void)command; return 1; }
