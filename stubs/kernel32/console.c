/* Stand-in for kernel32's console functions, which Mono on Linux lacks (Manor's Ui.OwnWindow,
 * LetGoOfConsole and RealMachine's KeepStdHandles). Loaded with LD_PRELOAD, in the same library as
 * execution_state.c. A Linux process's console is its controlling terminal:
 *   GetConsoleProcessList  the processes whose controlling terminal is this process's (from /proc);
 *                          0 with none, as a process with no console gets
 *   GetStdHandle           a handle for standard input, output or error (-10, -11, -12) when that
 *                          descriptor was open as the process started, else NULL, as Windows gives a
 *                          process started with none
 *   SetHandleInformation   HANDLE_FLAG_INHERIT (1) of such a handle: close-on-exec off or on
 *   GetConsoleWindow       NULL: a terminal is no window of this process's
 *   FreeConsole            lets go of the controlling terminal (TIOCNOTTY); FALSE with none */
#include <dirent.h>
#include <fcntl.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int open_at_start[3];

__attribute__((constructor)) static void std_handles_at_start(void)
{
    for (int fd = 0; fd < 3; fd++) open_at_start[fd] = fcntl(fd, F_GETFD) != -1;
}

/* The controlling terminal's device number (field 7 of /proc/PID/stat), 0 with none or on error. */
static long tty_of(const char *pid)
{
    char path[64], line[1024];
    snprintf(path, sizeof path, "/proc/%s/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(line, 1, sizeof line - 1, f);
    fclose(f);
    line[n] = 0;
    /* The command name (field 2) is in parentheses and may hold spaces: read on from its last ')'. */
    char *p = strrchr(line, ')');
    long tty = 0;
    if (!p || sscanf(p + 1, " %*c %*d %*d %*d %ld", &tty) != 1) return 0;
    return tty;
}

uint32_t GetConsoleProcessList(uint32_t *list, uint32_t count)
{
    long tty = tty_of("self");
    if (tty == 0) return 0;
    DIR *proc = opendir("/proc");
    if (!proc) return 0;
    uint32_t found = 0;
    for (struct dirent *e; (e = readdir(proc));) {
        if (e->d_name[0] < '0' || e->d_name[0] > '9' || tty_of(e->d_name) != tty) continue;
        if (found < count) list[found] = (uint32_t)atoi(e->d_name);
        found++;
    }
    closedir(proc);
    return found;
}

/* Handles are the descriptor plus 0x100, so that none is NULL or INVALID_HANDLE_VALUE. */
intptr_t GetStdHandle(int32_t which)
{
    int fd = -10 - which;
    if (fd < 0 || fd > 2) return -1;
    return open_at_start[fd] && fcntl(fd, F_GETFD) != -1 ? 0x100 + fd : 0;
}

int32_t SetHandleInformation(intptr_t handle, uint32_t mask, uint32_t flags)
{
    int fd = (int)(handle - 0x100);
    int now = fcntl(fd, F_GETFD);
    if (fd < 0 || fd > 2 || now == -1) return 0;
    if (!(mask & 1)) return 1;
    return fcntl(fd, F_SETFD, flags & 1 ? now & ~FD_CLOEXEC : now | FD_CLOEXEC) != -1;
}

void *GetConsoleWindow(void)
{
    return NULL;
}

int32_t FreeConsole(void)
{
    if (tty_of("self") == 0) return 0;
    int tty = open("/dev/tty", O_RDWR | O_NOCTTY);
    if (tty == -1) return 0;
    /* A session leader that lets go sends SIGHUP to the terminal's foreground group, its own. */
    struct sigaction ignore = { .sa_handler = SIG_IGN }, before;
    sigaction(SIGHUP, &ignore, &before);
    int done = ioctl(tty, TIOCNOTTY) != -1;
    sigaction(SIGHUP, &before, NULL);
    close(tty);
    return done;
}
