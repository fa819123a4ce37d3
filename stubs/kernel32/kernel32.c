/*
 * Stand-in for Windows' kernel32 on Linux: the few calls that DllImportClass declares, done with
 * POSIX file calls. "\\.\PhysicalDriveN" opens the file PhysicalDriveN (a disk image, or a link to
 * a device) in the folder named by KERNEL32_DEVICE_DIR; any other path has its '\' turned to '/'.
 * A handle is the descriptor itself, so CloseHandle releases all that CreateFile took;
 * a failed call returns (void*)-1 or 0 and leaves errno for Marshal.GetLastWin32Error.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define INVALID ((void *)-1)

static char *unix_path(const char *name)
{
    const char *dev = "\\\\.\\PhysicalDrive";
    const char *dir = getenv("KERNEL32_DEVICE_DIR");
    size_t n = strlen(name);
    char *path = malloc(n + (dir ? strlen(dir) : 0) + 32);
    if (!path)
        return NULL;
    if (strncmp(name, dev, strlen(dev)) == 0)
        strcat(strcat(strcpy(path, dir ? dir : "."), "/"), name + 4);
    else
        for (size_t i = 0; i <= n; i++)
            path[i] = name[i] == '\\' ? '/' : name[i];
    return path;
}

static int fd_of(void *handle)
{
    return handle == INVALID || handle == NULL ? -1 : (int)(intptr_t)handle;
}

void *CreateFileA(const char *name, uint32_t access, uint32_t share, void *security,
                  uint32_t disposition, uint32_t flags, void *templ)
{
    static const int create[] = {0, O_CREAT | O_EXCL, O_CREAT | O_TRUNC, 0, O_CREAT, O_TRUNC};
    int mode = (access & 0x80000000u) && (access & 0x40000000u) ? O_RDWR
             : (access & 0x40000000u) ? O_WRONLY : O_RDONLY;
    char *path = unix_path(name);
    int fd;
    if (!path)
        return INVALID;
    fd = open(path, mode | (disposition <= 5 ? create[disposition] : 0), 0644);
    free(path);
    return fd < 0 ? INVALID : (void *)(intptr_t)fd;
}

int ReadFile(void *handle, uint8_t *buffer, int count, int *read_count, int overlapped)
{
    ssize_t done = 0, n = 0;
    while (done < count && (n = read(fd_of(handle), buffer + done, count - done)) > 0)
        done += n;
    if (read_count)
        *read_count = (int)done;
    return n >= 0;
}

int WriteFile(void *handle, const uint8_t *buffer, int count, int *written, int overlapped)
{
    ssize_t done = 0, n = 0;
    while (done < count && (n = write(fd_of(handle), buffer + done, count - done)) > 0)
        done += n;
    if (written)
        *written = (int)done;
    return n >= 0;
}

int CloseHandle(void *handle)
{
    return close(fd_of(handle)) == 0;
}

int SetFilePointerEx(void *handle, int64_t distance, int64_t *new_position, uint32_t method)
{
    off_t at = lseek(fd_of(handle), distance, method == 0 ? SEEK_SET : method == 1 ? SEEK_CUR : SEEK_END);
    if (new_position && at >= 0)
        *new_position = at;
    return at >= 0;
}

/* FILETIME counts 100 ns from 1601; Linux keeps no creation time, so that one is dropped. */
int SetFileTime(void *handle, const int64_t *created, const int64_t *accessed, const int64_t *modified)
{
    struct timespec times[2];
    const int64_t *from[2] = {accessed, modified};
    for (int i = 0; i < 2; i++) {
        int64_t unix100ns = *from[i] - 116444736000000000LL;
        times[i].tv_sec = unix100ns / 10000000;
        times[i].tv_nsec = (unix100ns % 10000000) * 100;
    }
    return futimens(fd_of(handle), times) == 0;
}

int CreateDirectoryA(const char *name, void *security)
{
    char *path = unix_path(name);
    int ok = path && mkdir(path, 0755) == 0;
    free(path);
    return ok;
}
