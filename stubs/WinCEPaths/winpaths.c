/* Stand-in for the Windows CE file system's path rules: the program names its files with backslashes
 * ("NANDFlash\Zenvibex\..."). Loaded with LD_PRELOAD under Mono, it turns each '\' of a path given to the C
 * library's file calls into '/', so the program finds its flash folder laid out as real subfolders; and, as that
 * file system ignores case, a part of such a path that does not exist as written is matched in its folder without
 * regard to case. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <fcntl.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <dirent.h>
#include <unistd.h>
#include <utime.h>
#include <sys/stat.h>
#include <sys/time.h>

#define MAPPED(p) char mapped_##p[4096]; p = map_path(p, mapped_##p)
#define REAL(ret, name, ...) static ret (*real)(__VA_ARGS__); if (!real) real = dlsym(RTLD_NEXT, #name)

/* Matches each part of a path that does not exist as written against the entries of its folder, ignoring case. */
static void ignore_case(char *path)
{
    char *end = path + strlen(path), *part, *next;
    for (part = path; part < end && faccessat(AT_FDCWD, path, F_OK, AT_SYMLINK_NOFOLLOW) != 0; part = next + 1)
    {
        next = part + strcspn(part, "/");
        char separator = *next;
        *next = '\0';
        int found = next == part || faccessat(AT_FDCWD, path, F_OK, AT_SYMLINK_NOFOLLOW) == 0;
        if (!found)
        {
            if (part > path + 1)
                part[-1] = '\0';
            DIR *dir = fdopendir(openat(AT_FDCWD, part == path ? "." : part == path + 1 ? "/" : path, O_RDONLY | O_DIRECTORY));
            if (part > path + 1)
                part[-1] = '/';
            for (struct dirent *entry; dir != NULL && !found && (entry = readdir(dir)) != NULL; )
                if (strcasecmp(entry->d_name, part) == 0)
                {
                    memcpy(part, entry->d_name, next - part);
                    found = 1;
                }
            if (dir != NULL)
                closedir(dir);
        }
        *next = separator;
        if (!found)
            return;
    }
}

static const char *map_path(const char *path, char *buffer)
{
    if (path == NULL || strchr(path, '\\') == NULL || strlen(path) >= 4096)
        return path;
    strcpy(buffer, path);
    for (char *c = buffer; *c; c++)
        if (*c == '\\')
            *c = '/';
    ignore_case(buffer);
    return buffer;
}

int open(const char *path, int flags, ...)
{
    va_list ap; va_start(ap, flags); mode_t mode = va_arg(ap, mode_t); va_end(ap);
    REAL(int, open, const char *, int, mode_t); MAPPED(path); return real(path, flags, mode);
}
int open64(const char *path, int flags, ...)
{
    va_list ap; va_start(ap, flags); mode_t mode = va_arg(ap, mode_t); va_end(ap);
    REAL(int, open64, const char *, int, mode_t); MAPPED(path); return real(path, flags, mode);
}
int stat(const char *path, struct stat *buf) { REAL(int, stat, const char *, struct stat *); MAPPED(path); return real(path, buf); }
int lstat(const char *path, struct stat *buf) { REAL(int, lstat, const char *, struct stat *); MAPPED(path); return real(path, buf); }
int access(const char *path, int mode) { REAL(int, access, const char *, int); MAPPED(path); return real(path, mode); }
int chdir(const char *path) { REAL(int, chdir, const char *); MAPPED(path); return real(path); }
int chmod(const char *path, mode_t mode) { REAL(int, chmod, const char *, mode_t); MAPPED(path); return real(path, mode); }
int mkdir(const char *path, mode_t mode) { REAL(int, mkdir, const char *, mode_t); MAPPED(path); return real(path, mode); }
int rmdir(const char *path) { REAL(int, rmdir, const char *); MAPPED(path); return real(path); }
int unlink(const char *path) { REAL(int, unlink, const char *); MAPPED(path); return real(path); }
DIR *opendir(const char *path) { REAL(DIR *, opendir, const char *); MAPPED(path); return real(path); }
FILE *fopen(const char *path, const char *mode) { REAL(FILE *, fopen, const char *, const char *); MAPPED(path); return real(path, mode); }
char *realpath(const char *path, char *resolved) { REAL(char *, realpath, const char *, char *); MAPPED(path); return real(path, resolved); }
ssize_t readlink(const char *path, char *buf, size_t size) { REAL(ssize_t, readlink, const char *, char *, size_t); MAPPED(path); return real(path, buf, size); }
int utime(const char *path, const struct utimbuf *times) { REAL(int, utime, const char *, const struct utimbuf *); MAPPED(path); return real(path, times); }
int utimes(const char *path, const struct timeval times[2]) { REAL(int, utimes, const char *, const struct timeval *); MAPPED(path); return real(path, times); }
int rename(const char *from, const char *to) { REAL(int, rename, const char *, const char *); MAPPED(from); MAPPED(to); return real(from, to); }
int link(const char *from, const char *to) { REAL(int, link, const char *, const char *); MAPPED(from); MAPPED(to); return real(from, to); }
int symlink(const char *from, const char *to) { REAL(int, symlink, const char *, const char *); MAPPED(from); MAPPED(to); return real(from, to); }
