/* Stand-in for the Yuma 2 radio bay API (Yuma2Api.dll), built as libYuma2Api.so. The bay status
 * byte is kept in the file named by ZENLELIX_YUMA2 ("1" on, anything else off; a missing file
 * is off). Without that variable the machine is no Yuma 2: every call answers "not supported". */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

enum { SUCCESS = 0, BIOS_NOT_SUPPORTED = 2, DEVICE_FAILED = 5 };

int32_t QueryXBayStatus(uint8_t *status)
{
    const char *path = getenv("ZENLELIX_YUMA2");
    if (!path)
        return BIOS_NOT_SUPPORTED;
    FILE *file = fopen(path, "r");
    *status = file && fgetc(file) == '1';
    if (file)
        fclose(file);
    return SUCCESS;
}

int32_t SetXBayStatus(uint8_t status)
{
    const char *path = getenv("ZENLELIX_YUMA2");
    if (!path)
        return BIOS_NOT_SUPPORTED;
    FILE *file = fopen(path, "w");
    if (!file)
        return DEVICE_FAILED;
    fputc(status == 1 ? '1' : '0', file);
    fclose(file);
    return SUCCESS;
}
