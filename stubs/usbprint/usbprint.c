/*
 * Stand-in for the few setupapi.dll and kernel32.dll functions that UsbPrinterBridge calls, so
 * the agent runs on Linux under Mono with no Windows and no USB printer. The present USB printers
 * are the files in the folder named by USBPRINT_DIR, sorted by name; a file's path is its device
 * path, and what the agent writes to it is appended to the file. Built into libsetupapi.so and
 * libkernel32.so, which Mono finds through LD_LIBRARY_PATH.
 */
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define INVALID_HANDLE_VALUE ((intptr_t)-1)

typedef struct {
    uint32_t cbSize;
    uint8_t interfaceClassGuid[16];
    uint32_t flags;
    uintptr_t reserved; /* index of the device in the set */
} SP_DEVICE_INTERFACE_DATA;

typedef struct {
    int count;
    char **paths;
} DeviceSet;

static int visible(const struct dirent *entry)
{
    return entry->d_name[0] != '.';
}

/* A snapshot of the folder, as the real call snapshots the devices present. */
void *SetupDiGetClassDevs(const void *classGuid, const char *enumerator, void *hwndParent, uint32_t flags)
{
    DeviceSet *set = calloc(1, sizeof(DeviceSet));
    const char *dir = getenv("USBPRINT_DIR");
    struct dirent **entries;
    int n = dir ? scandir(dir, &entries, visible, alphasort) : -1;
    if (n <= 0)
        return set;
    set->paths = calloc(n, sizeof(char *));
    for (int i = 0; i < n; i++) {
        size_t size = strlen(dir) + strlen(entries[i]->d_name) + 2;
        set->paths[set->count] = malloc(size);
        snprintf(set->paths[set->count++], size, "%s/%s", dir, entries[i]->d_name);
        free(entries[i]);
    }
    free(entries);
    return set;
}

int SetupDiEnumDeviceInterfaces(DeviceSet *set, void *deviceInfoData, const uint8_t *interfaceGuid,
                                uint32_t memberIndex, SP_DEVICE_INTERFACE_DATA *data)
{
    if ((int)memberIndex >= set->count) {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    memcpy(data->interfaceClassGuid, interfaceGuid, 16);
    data->flags = 1;
    data->reserved = memberIndex;
    return 1;
}

/* The detail is a DWORD cbSize followed by the path; a buffer too small only reports the size. */
int SetupDiGetDeviceInterfaceDetail(DeviceSet *set, SP_DEVICE_INTERFACE_DATA *data, char *detail,
                                    uint32_t detailSize, uint32_t *requiredSize, void *deviceInfoData)
{
    const char *path = set->paths[data->reserved];
    uint32_t needed = 4 + strlen(path) + 1;
    if (requiredSize)
        *requiredSize = needed;
    if (!detail || detailSize < needed) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    strcpy(detail + 4, path);
    return 1;
}

int SetupDiDestroyDeviceInfoList(DeviceSet *set)
{
    for (int i = 0; i < set->count; i++)
        free(set->paths[i]);
    free(set->paths);
    free(set);
    return 1;
}

/* OPEN_EXISTING: a device that is not there fails with errno as the last error. */
intptr_t CreateFile(const char *fileName, uint32_t access, uint32_t shareMode, void *security,
                    uint32_t disposition, uint32_t flags, void *templateFile)
{
    int fd = open(fileName, O_WRONLY | O_APPEND);
    return fd < 0 ? INVALID_HANDLE_VALUE : fd;
}

int WriteFile(intptr_t file, const void *buffer, uint32_t count, uint32_t *written, void *overlapped)
{
    ssize_t n = write((int)file, buffer, count);
    if (n < 0)
        return 0;
    *written = (uint32_t)n;
    return 1;
}

int CloseHandle(intptr_t handle)
{
    return close((int)handle) == 0;
}
