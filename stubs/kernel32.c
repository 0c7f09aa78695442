/* Stand-in for Windows' kernel32.dll serial calls, for running MCSerialLoader on Linux under Mono.
 * Built into libkernel32.so and mapped by MCSerialLoader.dll.config. Only the calls that
 * MCSerialLoader reaches are here, working on real terminals: "COMn" opens the path held in the
 * environment variable COMn (a serial device or a pseudo-terminal). Handles are file descriptors,
 * never 0, and an event is an eventfd. Reads and writes complete at once, so nothing is ever
 * pending. GetLastError reports the errno of the last failure. */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/eventfd.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

typedef unsigned int DWORD;

typedef struct {
    DWORD DCBlength, BaudRate, Flags;
    unsigned short wReserved, XonLim, XoffLim;
    unsigned char ByteSize, Parity, StopBits;
    char XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
    unsigned short wReserved1;
} DCB;

typedef struct {
    DWORD Flags, cbInQue, cbOutQue;
} COMSTAT;

static __thread DWORD lastError;

static const struct { DWORD baud; speed_t speed; } speeds[] = {
    {300, B300}, {600, B600}, {1200, B1200}, {2400, B2400}, {4800, B4800}, {9600, B9600},
    {19200, B19200}, {38400, B38400}, {57600, B57600}, {115200, B115200}, {230400, B230400},
};

/* The caller keeps handles in 32-bit slots and may hand back a wider value: only the low 32 bits
 * are the descriptor. */
static int fd_of(void *handle) { return (int)(intptr_t)handle; }

static int failed(void) { lastError = errno; return 0; }

/* A descriptor of 0 would read as a closed port, so it is moved up. */
static void *handle_of(int fd)
{
    if (fd == 0) {
        fd = fcntl(0, F_DUPFD, 1);
        close(0);
    }
    return (void *)(intptr_t)fd;
}

void *CreateFileA(const char *name, DWORD access, DWORD share, void *security, DWORD disposition, DWORD flags, void *templateFile)
{
    const char *path = getenv(name);
    int fd = path ? open(path, O_RDWR | O_NOCTTY | O_NONBLOCK) : -1;
    if (fd < 0) {
        lastError = path ? errno : ENOENT;
        return (void *)(intptr_t)-1;
    }
    fcntl(fd, F_SETFL, 0);
    return handle_of(fd);
}

void *CreateEventA(void *security, int manualReset, int initialState, const char *name)
{
    int fd = eventfd(initialState ? 1 : 0, 0);
    if (fd < 0) {
        failed();
        return NULL;
    }
    return handle_of(fd);
}

int CloseHandle(void *handle) { return close(fd_of(handle)) == 0 || failed(); }

int SetCommTimeouts(void *file, void *timeouts) { return fcntl(fd_of(file), F_GETFD) != -1 || failed(); }

int SetupComm(void *file, DWORD inQueue, DWORD outQueue) { return fcntl(fd_of(file), F_GETFD) != -1 || failed(); }

int GetCommState(void *file, DCB *dcb)
{
    struct termios tio;
    if (tcgetattr(fd_of(file), &tio) != 0)
        return failed();
    dcb->BaudRate = 0;
    for (size_t i = 0; i < sizeof speeds / sizeof speeds[0]; i++)
        if (speeds[i].speed == cfgetospeed(&tio))
            dcb->BaudRate = speeds[i].baud;
    dcb->ByteSize = 5 + (tio.c_cflag & CSIZE) / CS6;
    dcb->Parity = !(tio.c_cflag & PARENB) ? 0 : (tio.c_cflag & PARODD) ? 1 : 2;
    dcb->StopBits = (tio.c_cflag & CSTOPB) ? 2 : 0;
    return 1;
}

int SetCommState(void *file, DCB *dcb)
{
    static const tcflag_t sizes[] = {CS5, CS6, CS7, CS8};
    struct termios tio;
    size_t i = 0;
    while (i < sizeof speeds / sizeof speeds[0] && speeds[i].baud != dcb->BaudRate)
        i++;
    if (tcgetattr(fd_of(file), &tio) != 0)
        return failed();
    if (i == sizeof speeds / sizeof speeds[0] || dcb->ByteSize < 5 || dcb->ByteSize > 8) {
        errno = EINVAL;
        return failed();
    }
    cfmakeraw(&tio);
    cfsetispeed(&tio, speeds[i].speed);
    cfsetospeed(&tio, speeds[i].speed);
    tio.c_cflag &= ~(CSIZE | PARENB | PARODD | CSTOPB);
    tio.c_cflag |= sizes[dcb->ByteSize - 5] | CLOCAL | CREAD;
    tio.c_cflag |= dcb->Parity == 1 ? PARENB | PARODD : dcb->Parity == 2 ? PARENB : 0;
    tio.c_cflag |= dcb->StopBits == 2 ? CSTOPB : 0;
    return tcsetattr(fd_of(file), TCSANOW, &tio) == 0 || failed();
}

int WriteFile(void *file, const void *buffer, DWORD count, DWORD *bytesWritten, void *overlapped)
{
    ssize_t done = write(fd_of(file), buffer, count);
    *bytesWritten = done < 0 ? 0 : (DWORD)done;
    return done >= 0 || failed();
}

int ReadFile(void *file, void *buffer, DWORD count, DWORD *bytesRead, void *overlapped)
{
    ssize_t done = read(fd_of(file), buffer, count);
    *bytesRead = done < 0 ? 0 : (DWORD)done;
    return done >= 0 || failed();
}

int ClearCommError(void *file, DWORD *errors, COMSTAT *status)
{
    int in = 0, out = 0;
    if (ioctl(fd_of(file), FIONREAD, &in) != 0 || ioctl(fd_of(file), TIOCOUTQ, &out) != 0)
        return failed();
    *errors = 0;
    status->Flags = 0;
    status->cbInQue = (DWORD)in;
    status->cbOutQue = (DWORD)out;
    return 1;
}

int SetCommBreak(void *file) { return ioctl(fd_of(file), TIOCSBRK) == 0 || failed(); }

int ClearCommBreak(void *file) { return ioctl(fd_of(file), TIOCCBRK) == 0 || failed(); }

void Sleep(DWORD milliseconds)
{
    struct timespec span = {milliseconds / 1000, (long)(milliseconds % 1000) * 1000000L};
    nanosleep(&span, NULL);
}

DWORD GetLastError(void) { return lastError; }
