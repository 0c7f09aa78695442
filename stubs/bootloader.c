/* Stand-in for the robot's bootloader (a device), for running DorveRel's download here.
 * Started as `bootloader LINK`: it serves on a pseudo-terminal, makes LINK a symbolic link to the
 * terminal's slave (so COM3=LINK points MCSerialLoader at it), prints "ready", and answers what
 * HexFileHandler.Download sends, until it is killed. Its memory is the application area of
 * HexFileHandler's device map; BL_VERIFY answers with the CRC-16 of what was written to it. */
#define _DEFAULT_SOURCE
#define _XOPEN_SOURCE 600
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

enum { APP_START = 0, APP_END = 122880 };
enum { BL_SYNC = 0x80, BL_SET_ADDR = 0x82, BL_ERASE = 0x83, BL_WRITE = 0x84, BL_VERIFY = 0x85 };

static unsigned char flash[APP_END];
static int master;

static int get(void)
{
    unsigned char c;
    if (read(master, &c, 1) != 1)
        exit(1);
    return c;
}

static void put(int c)
{
    unsigned char b = (unsigned char)c;
    if (write(master, &b, 1) != 1)
        exit(1);
}

/* Reflected CRC-16, polynomial 0xA001, start 0xFFFF; bytes equal to 0xFF (erased) are left out. */
static unsigned crc16(void)
{
    unsigned crc = 0xFFFF;
    for (int addr = APP_START; addr < APP_END; addr++) {
        if (flash[addr] == 0xFF)
            continue;
        crc ^= flash[addr];
        for (int bit = 0; bit < 8; bit++)
            crc = (crc & 1) ? (crc >> 1) ^ 0xA001 : crc >> 1;
    }
    return crc;
}

int main(int argc, char **argv)
{
    struct termios tio;
    unsigned addr = 0;
    if (argc != 2) {
        fprintf(stderr, "usage: bootloader LINK\n");
        return 2;
    }
    master = posix_openpt(O_RDWR | O_NOCTTY);
    if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0) {
        perror("posix_openpt");
        return 1;
    }
    /* The slave stays open here, so the program may open and close its end as often as it likes. */
    int slave = open(ptsname(master), O_RDWR | O_NOCTTY);
    if (slave < 0 || tcgetattr(slave, &tio) != 0) {
        perror(ptsname(master));
        return 1;
    }
    cfmakeraw(&tio);
    tcsetattr(slave, TCSANOW, &tio);
    unlink(argv[1]);
    if (symlink(ptsname(master), argv[1]) != 0) {
        perror(argv[1]);
        return 1;
    }
    memset(flash, 0xFF, sizeof flash);
    printf("ready %s\n", argv[1]);
    fflush(stdout);

    for (;;) {
        int b0, b1, verdict;
        unsigned crc;
        switch (get()) {
        case BL_ERASE:
            memset(flash, 0xFF, sizeof flash);
            put(BL_SYNC);
            break;
        case BL_SET_ADDR:
            addr = get() << 16;
            addr |= get() << 8;
            addr |= get();
            put(BL_SYNC);
            break;
        case BL_WRITE:
            b0 = get();
            b1 = get();
            if (addr + 1 < APP_END) {
                flash[addr] = (unsigned char)b0;
                flash[addr + 1] = (unsigned char)b1;
            }
            addr += 2;
            put(BL_SYNC);
            break;
        case BL_VERIFY:
            crc = crc16();
            put(BL_SYNC);
            put(crc & 0xFF);
            put(crc >> 8);
            verdict = get();
            printf("crc %04X %s\n", crc, verdict == 0x01 ? "passed" : "failed");
            fflush(stdout);
            break;
        }
    }
}
