/*
 * Stand-in for Windows kernel32.dll on Linux, for the kernel32 P/Invokes of Norrimex.Updater.dll and
 * GarveNia.exe under Mono. Each function does the same work with Linux calls; a handle is a file
 * descriptor. Strings come from Mono as UTF-16 and are converted to UTF-8 paths here. Failures
 * leave the Win32 error code in errno, which is what Mono's Marshal.GetLastWin32Error reads.
 * Mono finds this library through the dllmap in Norrimex.Updater.dll.config and GarveNia.exe.config.
 * Built by Norrimex.Updater.csproj: gcc -shared -fPIC -O2 -o libkernel32.so kernel32.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef intptr_t HANDLE;
typedef uint16_t WCHAR;

#define INVALID_HANDLE_VALUE ((HANDLE)-1)
#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define GENERIC_ALL 0x10000000u
#define FILE_FLAG_BACKUP_SEMANTICS 0x02000000u
#define FILE_FLAG_OPEN_REPARSE_POINT 0x00200000u
#define MOVEFILE_REPLACE_EXISTING 0x1
#define MOVEFILE_WRITE_THROUGH 0x8

/* Win32 error codes the callers' Win32Exception messages are looked up by. */
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_BAD_LENGTH 24
#define ERROR_SHARING_VIOLATION 32
#define ERROR_FILE_EXISTS 80
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MOD_NOT_FOUND 126
#define ERROR_DIR_NOT_EMPTY 145
#define ERROR_ALREADY_EXISTS 183
#define ERROR_BAD_EXE_FORMAT 193
#define ERROR_FILENAME_EXCED_RANGE 206
#define ERROR_NOT_A_REPARSE_POINT 4390

static int fail(int code)
{
    errno = code;
    return 0;
}

static int win32_error(int e)
{
    switch (e)
    {
    case ENOENT: return ERROR_FILE_NOT_FOUND;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: case EISDIR: case EROFS: return ERROR_ACCESS_DENIED;
    case EBADF: return ERROR_INVALID_HANDLE;
    case EBUSY: case ETXTBSY: return ERROR_SHARING_VIOLATION;
    case EEXIST: return ERROR_ALREADY_EXISTS;
    case EINVAL: return ERROR_INVALID_PARAMETER;
    case ENOTEMPTY: return ERROR_DIR_NOT_EMPTY;
    case ENAMETOOLONG: return ERROR_FILENAME_EXCED_RANGE;
    case EXDEV: return 17;   /* ERROR_NOT_SAME_DEVICE */
    case ENOSPC: return 112; /* ERROR_DISK_FULL */
    case EMFILE: case ENFILE: return 4; /* ERROR_TOO_MANY_OPEN_FILES */
    case ELOOP: return 1921; /* ERROR_CANT_RESOLVE_FILENAME */
    default: return 31;      /* ERROR_GEN_FAILURE */
    }
}

static int fail_errno(void)
{
    return fail(win32_error(errno));
}

/* UTF-16 from Mono to a malloc'd UTF-8 string; unpaired surrogates become U+FFFD. A backslash is a
   separator on Windows, so it becomes '/', as MONO_IOMAP does for the managed file calls. */
static char *utf8(const WCHAR *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            c = 0xFFFD;
        if (c == '\\') c = '/';
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* UTF-8 to UTF-16 into out (may be NULL to count); returns the number of UTF-16 units. */
static size_t utf16(const char *s, WCHAR *out)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p)
    {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*p & 0xC0) == 0x80; more--) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000)
        {
            if (out) { out[n] = 0xD800 + ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF); }
            n += 2;
        }
        else
        {
            if (out) out[n] = (WCHAR)c;
            n++;
        }
    }
    return n;
}

/*
 * Mono's FileStream and SafeFileHandle accept only descriptors that Mono opened itself (it keeps a
 * table of them), so an opened descriptor is reopened through Mono's own MonoIO.Open on
 * /proc/self/fd/N. Mono's functions are looked up in the running process; outside Mono the plain
 * descriptor is used.
 */
static void *(*mono_domain_get_)(void);
static void *(*mono_get_corlib_)(void);
static void *(*mono_class_from_name_)(void *, const char *, const char *);
static void *(*mono_method_desc_new_)(const char *, int);
static void *(*mono_method_desc_search_in_class_)(void *, void *);
static void *(*mono_string_new_)(void *, const char *);
static void *(*mono_runtime_invoke_)(void *, void *, void **, void **);
static void *(*mono_object_unbox_)(void *);
static void *mono_open, *mono_close;

static int mono_ready(void)
{
    static int tried;
    if (tried) return mono_open && mono_close;
    tried = 1;
    *(void **)&mono_domain_get_ = dlsym(RTLD_DEFAULT, "mono_domain_get");
    *(void **)&mono_get_corlib_ = dlsym(RTLD_DEFAULT, "mono_get_corlib");
    *(void **)&mono_class_from_name_ = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    *(void **)&mono_method_desc_new_ = dlsym(RTLD_DEFAULT, "mono_method_desc_new");
    *(void **)&mono_method_desc_search_in_class_ = dlsym(RTLD_DEFAULT, "mono_method_desc_search_in_class");
    *(void **)&mono_string_new_ = dlsym(RTLD_DEFAULT, "mono_string_new");
    *(void **)&mono_runtime_invoke_ = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    *(void **)&mono_object_unbox_ = dlsym(RTLD_DEFAULT, "mono_object_unbox");
    if (!mono_domain_get_ || !mono_get_corlib_ || !mono_class_from_name_ || !mono_method_desc_new_
        || !mono_method_desc_search_in_class_ || !mono_string_new_ || !mono_runtime_invoke_ || !mono_object_unbox_)
        return 0;
    void *monoio = mono_class_from_name_(mono_get_corlib_(), "System.IO", "MonoIO");
    if (!monoio) return 0;
    mono_open = mono_method_desc_search_in_class_(mono_method_desc_new_(
        ":Open(string,FileMode,FileAccess,FileShare,FileOptions,MonoIOError&)", 0), monoio);
    mono_close = mono_method_desc_search_in_class_(mono_method_desc_new_(":Close(intptr,MonoIOError&)", 0), monoio);
    return mono_open && mono_close;
}

/* Returns Mono's handle for fd (closing fd), or fd itself when Mono cannot take it. A sharing
   violation against Mono's open handles fails the open with that error, as on Windows. */
static HANDLE adopt(int fd, int access, int share, int data)
{
    if (!mono_ready()) return fd;
    char path[64];
    snprintf(path, sizeof path, "/proc/self/fd/%d", fd);
    int mode = 3 /* FileMode.Open */, options = 0, error = 0;
    void *args[] = { mono_string_new_(mono_domain_get_(), path), &mode, &access, &share, &options, &error };
    void *exception = NULL;
    void *result = mono_runtime_invoke_(mono_open, NULL, args, &exception);
    HANDLE handle = exception || !result ? -1 : *(HANDLE *)mono_object_unbox_(result);
    if (handle != -1)
    {
        close(fd);
        return handle;
    }
    if (data && error == ERROR_SHARING_VIOLATION)
    {
        close(fd);
        errno = ERROR_SHARING_VIOLATION;
        return INVALID_HANDLE_VALUE;
    }
    return fd;
}

HANDLE CreateFileW(const WCHAR *name, uint32_t access, int share, void *security, int creation, uint32_t flags, void *template)
{
    static const int dispositions[] = { 0, O_CREAT | O_EXCL, O_CREAT | O_TRUNC, 0, O_CREAT, O_TRUNC };
    if (creation < 1 || creation > 5) return fail(ERROR_INVALID_PARAMETER), INVALID_HANDLE_VALUE;
    char *path = utf8(name);
    if (!path) return fail(ERROR_INVALID_PARAMETER), INVALID_HANDLE_VALUE;
    int reading = (access & (GENERIC_READ | GENERIC_ALL | 0x1)) != 0;
    int writing = (access & (GENERIC_WRITE | GENERIC_ALL | 0x2 | 0x4)) != 0;
    int oflags = O_CLOEXEC | dispositions[creation] | (writing ? (reading ? O_RDWR : O_WRONLY) : O_RDONLY);
    // Open-reparse-point opens a link itself, which Linux allows only as a path descriptor.
    if (flags & FILE_FLAG_OPEN_REPARSE_POINT) oflags |= O_NOFOLLOW;
    int fd = open(path, oflags, 0666);
    if (fd < 0 && errno == ELOOP && (flags & FILE_FLAG_OPEN_REPARSE_POINT))
        fd = open(path, O_PATH | O_NOFOLLOW | O_CLOEXEC);
    // Access 0 asks for no data, so it needs no read permission either.
    else if (fd < 0 && errno == EACCES && !reading && !writing)
        fd = open(path, O_PATH | O_CLOEXEC | (oflags & O_NOFOLLOW));
    int saved = errno;
    free(path);
    if (fd < 0)
    {
        errno = saved == EEXIST ? ERROR_FILE_EXISTS : win32_error(saved);
        return INVALID_HANDLE_VALUE;
    }
    struct stat st;
    fstat(fd, &st);
    // Windows opens a directory only with backup semantics.
    if (S_ISDIR(st.st_mode) && !(flags & FILE_FLAG_BACKUP_SEMANTICS))
    {
        close(fd);
        errno = ERROR_ACCESS_DENIED;
        return INVALID_HANDLE_VALUE;
    }
    if (S_ISLNK(st.st_mode)) return fd;
    // FileAccess: Read 1, Write 2, ReadWrite 3; a directory is reopened for reading only.
    int managed = S_ISDIR(st.st_mode) || !writing ? 1 : reading ? 3 : 2;
    return adopt(fd, managed, share & 7, reading || writing);
}

int CloseHandle(HANDLE handle)
{
    if (mono_ready())
    {
        int error = 0;
        void *args[] = { &handle, &error };
        void *exception = NULL;
        void *result = mono_runtime_invoke_(mono_close, NULL, args, &exception);
        if (!exception && result && *(uint8_t *)mono_object_unbox_(result)) return 1;
        if (error != ERROR_INVALID_HANDLE) return fail(error);
    }
    return close((int)handle) == 0 ? 1 : fail_errno();
}

uint32_t GetFinalPathNameByHandleW(HANDLE file, WCHAR *buffer, uint32_t size, uint32_t flags)
{
    char link[64], target[4096];
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)file);
    ssize_t n = readlink(link, target, sizeof target - 1);
    if (n < 0) return fail(errno == ENOENT ? ERROR_INVALID_HANDLE : win32_error(errno));
    target[n] = 0;
    size_t length = utf16(target, NULL);
    // Too small a buffer gets the size needed, counting the terminating zero.
    if (length + 1 > size) return (uint32_t)(length + 1);
    utf16(target, buffer);
    buffer[length] = 0;
    return (uint32_t)length;
}

/* BY_HANDLE_FILE_INFORMATION, field for field as the C# side declares it. */
typedef struct
{
    uint32_t Attributes, CreationLow, CreationHigh, AccessLow, AccessHigh, WriteLow, WriteHigh,
             VolumeSerial, SizeHigh, SizeLow, NumberOfLinks, IndexHigh, IndexLow;
} FileInformation;

/* 100 ns ticks since 1601, as FILETIME counts. */
static uint64_t filetime(struct timespec t)
{
    return (uint64_t)t.tv_sec * 10000000u + t.tv_nsec / 100 + 116444736000000000ull;
}

/* The same attributes Mono reports for a path: read-only when the owner cannot write. */
static uint32_t attributes(const struct stat *st)
{
    uint32_t value = S_ISDIR(st->st_mode) ? 0x10 : 0;
    if (!(st->st_mode & S_IWUSR)) value |= 0x1;
    if (S_ISLNK(st->st_mode)) value |= 0x400;
    return value ? value : 0x80;
}

int GetFileInformationByHandle(HANDLE file, FileInformation *info)
{
    struct stat st;
    if (fstat((int)file, &st) != 0) return fail_errno();
    // Linux keeps no creation time; the earlier of the change and write times stands in.
    uint64_t created = filetime(st.st_ctim) < filetime(st.st_mtim) ? filetime(st.st_ctim) : filetime(st.st_mtim);
    uint64_t accessed = filetime(st.st_atim), written = filetime(st.st_mtim);
    info->Attributes = attributes(&st);
    info->CreationLow = (uint32_t)created; info->CreationHigh = (uint32_t)(created >> 32);
    info->AccessLow = (uint32_t)accessed; info->AccessHigh = (uint32_t)(accessed >> 32);
    info->WriteLow = (uint32_t)written; info->WriteHigh = (uint32_t)(written >> 32);
    info->VolumeSerial = (uint32_t)st.st_dev;
    info->SizeHigh = (uint32_t)((uint64_t)st.st_size >> 32); info->SizeLow = (uint32_t)st.st_size;
    info->NumberOfLinks = (uint32_t)st.st_nlink;
    info->IndexHigh = (uint32_t)((uint64_t)st.st_ino >> 32); info->IndexLow = (uint32_t)st.st_ino;
    return 1;
}

/* Only FileIdInfo (class 18): an 8-byte volume serial and a 16-byte file id. */
int GetFileInformationByHandleEx(HANDLE file, int kind, uint64_t *info, uint32_t size)
{
    if (kind != 18) return fail(ERROR_INVALID_PARAMETER);
    if (size < 24) return fail(ERROR_BAD_LENGTH);
    struct stat st;
    if (fstat((int)file, &st) != 0) return fail_errno();
    info[0] = st.st_dev;
    info[1] = st.st_ino;
    info[2] = 0;
    return 1;
}

/* FILE_BASIC_INFO as the C# side declares it; the trailing padding makes it 40 bytes. */
typedef struct
{
    int64_t Created, Accessed, Modified, Changed;
    uint32_t Attributes;
} BasicInfo;

static struct timespec unix_time(int64_t ticks)
{
    // 0 and -1 leave the time as it is.
    struct timespec t = { 0, UTIME_OMIT };
    if (ticks > 0)
    {
        ticks -= 116444736000000000ll;
        t.tv_sec = ticks / 10000000;
        t.tv_nsec = ticks % 10000000 * 100;
    }
    return t;
}

/* Only FileBasicInfo (class 0) and FileDispositionInfo (class 4). */
int SetFileInformationByHandle(HANDLE file, int kind, void *data, uint32_t size)
{
    char link[64];
    struct stat st;
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)file);
    if (fstat((int)file, &st) != 0) return fail_errno();
    if (kind == 0)
    {
        if (size < sizeof(BasicInfo)) return fail(ERROR_BAD_LENGTH);
        const BasicInfo *info = data;
        // Linux cannot set creation or change times, so only access and write times are applied.
        struct timespec times[2] = { unix_time(info->Accessed), unix_time(info->Modified) };
        if (utimensat(AT_FDCWD, link, times, 0) != 0) return fail_errno();
        // Attributes 0 leave them unchanged. Read-only clears every write bit, as Mono does.
        if (info->Attributes != 0)
        {
            mode_t mode = info->Attributes & 0x1 ? st.st_mode & ~0222 : st.st_mode | S_IWUSR;
            if (chmod(link, mode & 07777) != 0) return fail_errno();
        }
        return 1;
    }
    if (kind == 4)
    {
        if (size < 1) return fail(ERROR_BAD_LENGTH);
        if (!*(uint8_t *)data) return 1;
        // A read-only file cannot be marked for deletion on Windows either.
        if (!S_ISDIR(st.st_mode) && !(st.st_mode & S_IWUSR)) return fail(ERROR_ACCESS_DENIED);
        char path[4096];
        ssize_t n = readlink(link, path, sizeof path - 1);
        if (n < 0) return fail_errno();
        path[n] = 0;
        // The name is removed now rather than at the last close, and only while it still names
        // this same object.
        struct stat named;
        if (lstat(path, &named) != 0) return fail_errno();
        if (named.st_dev != st.st_dev || named.st_ino != st.st_ino) return fail(ERROR_ACCESS_DENIED);
        if ((S_ISDIR(st.st_mode) ? rmdir(path) : unlink(path)) != 0) return fail_errno();
        return 1;
    }
    return fail(ERROR_INVALID_PARAMETER);
}

int MoveFileExW(const WCHAR *existing, const WCHAR *target, int flags)
{
    char *from = utf8(existing), *to = target ? utf8(target) : NULL;
    int result;
    if (!from || !to) result = fail(ERROR_INVALID_PARAMETER);
    else
    {
        int done = flags & MOVEFILE_REPLACE_EXISTING ? rename(from, to)
            : renameat2(AT_FDCWD, from, AT_FDCWD, to, RENAME_NOREPLACE);
        // A file system without no-replace renames gets the check done beforehand.
        if (done != 0 && errno == EINVAL && !(flags & MOVEFILE_REPLACE_EXISTING))
        {
            struct stat st;
            done = lstat(to, &st) == 0 ? (errno = EEXIST, -1) : rename(from, to);
        }
        if (done != 0) result = fail_errno();
        else
        {
            // Write-through returns only once the new name is on disk.
            if (flags & MOVEFILE_WRITE_THROUGH)
            {
                char *slash = strrchr(to, '/');
                if (slash == to) slash[1] = 0;
                else if (slash) *slash = 0;
                int dir = open(slash ? to : ".", O_RDONLY | O_DIRECTORY | O_CLOEXEC);
                if (dir >= 0) { fsync(dir); close(dir); }
            }
            result = 1;
        }
    }
    free(from);
    free(to);
    return result;
}

int CreateDirectoryW(const WCHAR *name, void *security)
{
    char *path = utf8(name);
    if (!path) return fail(ERROR_INVALID_PARAMETER);
    int done = mkdir(path, 0777);
    int saved = errno;
    free(path);
    if (done == 0) return 1;
    // A missing parent is a missing path, not a missing file.
    return fail(saved == ENOENT ? ERROR_PATH_NOT_FOUND : win32_error(saved));
}

/* Gives a volume name for a mount point, built from the file system's device number. */
int GetVolumeNameForVolumeMountPointW(const WCHAR *root, WCHAR *name, int length)
{
    char *path = utf8(root);
    if (!path) return fail(ERROR_INVALID_PARAMETER);
    char *parent = malloc(strlen(path) + 4);
    sprintf(parent, "%s/..", path);
    struct stat st, up;
    int found = stat(path, &st) == 0 && stat(parent, &up) == 0;
    int saved = errno;
    free(path);
    free(parent);
    if (!found) return fail(win32_error(saved));
    // A mount point is where the device changes, or the root, which is its own parent.
    if (st.st_dev == up.st_dev && st.st_ino != up.st_ino) return fail(ERROR_NOT_A_REPARSE_POINT);
    char volume[64];
    int n = snprintf(volume, sizeof volume, "\\\\?\\Volume{%016llx}\\", (unsigned long long)st.st_dev);
    if (n + 1 > length) return fail(ERROR_FILENAME_EXCED_RANGE);
    utf16(volume, name);
    name[n] = 0;
    return 1;
}

/* Loads a shared library; the search flags have no Linux counterpart and are not used. */
void *LoadLibraryExW(const WCHAR *name, void *reserved, uint32_t flags)
{
    char *path = utf8(name);
    if (!path) return fail(ERROR_INVALID_PARAMETER), NULL;
    void *module = dlopen(path, RTLD_NOW);
    int missing = access(path, F_OK) != 0;
    free(path);
    if (!module) errno = missing ? ERROR_MOD_NOT_FOUND : ERROR_BAD_EXE_FORMAT;
    return module;
}
