/* Stand-in for Windows' setupapi.dll used for tests on Linux: lists the serial ports
   present as the COMn entries of the current folder that are symlinks to a terminal
   (character) device, each under the friendly name of the Bluetooth LE adapter. */

#include <dirent.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_DATA 13
#define ERROR_INSUFFICIENT_BUFFER 122
#define SPDRP_FRIENDLYNAME 12
#define REG_SZ 1
#define MAX_PORTS 64

void SetLastError(int error);

typedef struct
{
    int cbSize;
    unsigned char ClassGuid[16];
    int DevInst;
    uintptr_t Reserved;
} SP_DEVINFO_DATA;

typedef struct
{
    int count;
    int ports[MAX_PORTS];
} DeviceList;

static int is_port(const char *name)
{
    struct stat st;
    const char *p = name + 3;
    int fd, tty;

    if (strncmp(name, "COM", 3) != 0 || *p == '\0')
        return 0;
    for (; *p; p++)
        if (*p < '0' || *p > '9')
            return 0;
    if (lstat(name, &st) != 0 || !S_ISLNK(st.st_mode))
        return 0;
    fd = open(name, O_RDWR | O_NOCTTY | O_NONBLOCK);
    tty = fd >= 0 && isatty(fd);
    if (fd >= 0)
        close(fd);
    return tty;
}

void *SetupDiGetClassDevs(const void *guid, const char *enumerator, void *parent, int flags)
{
    DeviceList *list = calloc(1, sizeof(DeviceList));
    DIR *dir = opendir(".");
    struct dirent *entry;

    if (list == NULL || dir == NULL)
    {
        free(list);
        SetLastError(ERROR_INVALID_DATA);
        return NULL;
    }
    while ((entry = readdir(dir)) != NULL && list->count < MAX_PORTS)
        if (is_port(entry->d_name))
            list->ports[list->count++] = atoi(entry->d_name + 3);
    closedir(dir);
    SetLastError(0);
    return list;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    free(set);
    return 1;
}

int SetupDiEnumDeviceInfo(void *set, int index, SP_DEVINFO_DATA *data)
{
    DeviceList *list = set;

    if (index < 0 || index >= list->count)
    {
        SetLastError(ERROR_NO_MORE_ITEMS);
        return 0;
    }
    data->DevInst = index;
    SetLastError(0);
    return 1;
}

/* Writes the friendly name as UTF-16LE text with a terminating zero. */
int SetupDiGetDeviceRegistryProperty(void *set, SP_DEVINFO_DATA *data, unsigned property,
    unsigned *type, unsigned char *buffer, unsigned size, unsigned *required)
{
    DeviceList *list = set;
    char name[64];
    unsigned i, len;

    if (property != SPDRP_FRIENDLYNAME || data->DevInst < 0 || data->DevInst >= list->count)
    {
        SetLastError(ERROR_INVALID_DATA);
        return 0;
    }
    len = snprintf(name, sizeof name, "Bluegiga Bluetooth Low Energy (COM%d)", list->ports[data->DevInst]) + 1;
    if (type)
        *type = REG_SZ;
    if (required)
        *required = 2 * len;
    if (buffer == NULL || size < 2 * len)
    {
        SetLastError(ERROR_INSUFFICIENT_BUFFER);
        return 0;
    }
    for (i = 0; i < len; i++)
    {
        buffer[2 * i] = (unsigned char)name[i];
        buffer[2 * i + 1] = 0;
    }
    SetLastError(0);
    return 1;
}
