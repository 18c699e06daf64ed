/* Stands in for macOS libc's clonefile(2), which Program.Copy calls and Linux's libc lacks: built
   as libc.so beside the program. dst must not exist yet; a reflink (FICLONE) where the file
   system has them, else a copy of the bytes. -1 with errno set on failure. */
#include <errno.h>
#include <fcntl.h>
#include <linux/fs.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <unistd.h>

int clonefile(const char *src, const char *dst, unsigned flags)
{
    struct stat st;
    char buf[1 << 16];
    ssize_t n = 0, w = 0;
    int in = open(src, O_RDONLY), out = -1, err;
    (void)flags;
    if (in < 0 || fstat(in, &st) != 0 || (out = open(dst, O_WRONLY | O_CREAT | O_EXCL, st.st_mode & 0777)) < 0)
    {
        err = errno;
        if (in >= 0)
            close(in);
        errno = err;
        return -1;
    }
    if (ioctl(out, FICLONE, in) != 0)
        while (w >= 0 && (n = read(in, buf, sizeof buf)) > 0)
            for (ssize_t off = 0; off < n && (w = write(out, buf + off, n - off)) >= 0; off += w)
                ;
    err = n < 0 || w < 0 ? errno : 0;
    if (close(out) != 0 && err == 0)
        err = errno;
    close(in);
    if (err != 0)
    {
        unlink(dst);
        errno = err;
        return -1;
    }
    return 0;
}
