/* Stand-in for a local NTFS drive. Preloaded with LD_PRELOAD, statfs and statfs64 call the real
   ones and then report the NTFS magic number, so that Mono's DriveInfo says Fixed and "ntfs" and
   UpdateStore's drive check passes on this Linux machine. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <sys/vfs.h>

int statfs(const char *path, struct statfs *buf) {
    int (*real)(const char *, struct statfs *) = dlsym(RTLD_NEXT, "statfs");
    int result = real(path, buf);
    if (result == 0) buf->f_type = 0x5346544e;
    return result;
}

int statfs64(const char *path, struct statfs64 *buf) {
    int (*real)(const char *, struct statfs64 *) = dlsym(RTLD_NEXT, "statfs64");
    int result = real(path, buf);
    if (result == 0) buf->f_type = 0x5346544e;
    return result;
}
