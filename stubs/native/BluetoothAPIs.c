/* Stand-in for the Windows Bluetooth API (BluetoothAPIs.dll), built as libBluetoothAPIs.so.
 * The devices in range are read from the text file named by ZENLELIX_BLUETOOTH, one per line:
 * the address as 12 hex digits, a space, then the name. Without that file no device is found. */
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    uint32_t dwSize;
    int32_t fReturnAuthenticated, fReturnRemembered, fReturnUnknown, fReturnConnected, fIssueInquiry;
    uint8_t cTimeoutMultiplier;
    void *hRadio;
} SEARCH_PARAMS;

typedef struct {
    uint32_t dwSize;
    uint64_t Address;
    uint32_t ulClassofDevice;
    int32_t fConnected, fRemembered, fAuthenticated;
    uint16_t stLastSeen[8], stLastUsed[8];
    uint16_t szName[248];
} DEVICE_INFO;

static int next_device(FILE *file, DEVICE_INFO *info)
{
    char line[512], name[248];
    unsigned long long address;
    while (fgets(line, sizeof line, file)) {
        if (sscanf(line, "%12llx %247[^\r\n]", &address, name) != 2)
            continue;
        memset(&info->Address, 0, sizeof *info - offsetof(DEVICE_INFO, Address));
        info->Address = address;
        for (size_t i = 0; name[i]; i++)
            info->szName[i] = (unsigned char)name[i];
        return 1;
    }
    return 0;
}

void *BluetoothFindFirstDevice(SEARCH_PARAMS *params, DEVICE_INFO *info)
{
    const char *path = getenv("ZENLELIX_BLUETOOTH");
    FILE *file = path ? fopen(path, "r") : NULL;
    if (!file || params->dwSize != sizeof *params || info->dwSize != sizeof *info)
        return file ? (fclose(file), NULL) : NULL;
    if (!next_device(file, info)) {
        fclose(file);
        return NULL;
    }
    return file;
}

int32_t BluetoothFindNextDevice(void *find, DEVICE_INFO *info)
{
    return next_device((FILE *)find, info);
}

int32_t BluetoothFindDeviceClose(void *find)
{
    return fclose((FILE *)find) == 0;
}
