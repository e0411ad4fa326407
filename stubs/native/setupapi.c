/* Stand-in for Windows setupapi.dll: the USB device list that Tokens/DeviceEnumerator.cs reads.
 * Every plugged token stand-in (a folder in $GARDELIX_TOKEN_DIR, see token.c) is one present USB
 * device; its bus description is the token model's ("Rutoken ECP", "JaCarta"). */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

typedef struct { uint32_t cbSize; unsigned char ClassGuid[16]; int32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;

#define MAX_DEVICES 64
typedef struct { int count; char id[MAX_DEVICES][300]; char desc[MAX_DEVICES][64]; } device_set;

/* the bus description of a token folder: from its model file */
static int read_desc(const char *dir, const char *name, char *desc, size_t size)
{
    char path[600];
    snprintf(path, sizeof path, "%s/%s/model", dir, name);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    char model[64] = "";
    if (!fgets(model, sizeof model, f)) model[0] = 0;
    fclose(f);
    model[strcspn(model, "\r\n")] = 0;
    snprintf(desc, size, "%s", strncmp(model, "JaCarta", 7) == 0 ? "JaCarta" : "Rutoken ECP");
    return 1;
}

void *SetupDiGetClassDevsW(void *cls, void *enumerator, void *parent, uint32_t flags)
{
    device_set *set = calloc(1, sizeof(device_set));
    const char *dir = getenv("GARDELIX_TOKEN_DIR");
    DIR *d = dir ? opendir(dir) : NULL;
    if (d) {
        struct dirent *e;
        while ((e = readdir(d)) && set->count < MAX_DEVICES) {
            if (e->d_name[0] == '.') continue;
            if (!read_desc(dir, e->d_name, set->desc[set->count], sizeof set->desc[0])) continue;
            snprintf(set->id[set->count], sizeof set->id[0], "USB\\VID_0A89&PID_0030\\%s", e->d_name);
            set->count++;
        }
        closedir(d);
    }
    return set;
}

int SetupDiEnumDeviceInfo(device_set *set, int index, SP_DEVINFO_DATA *data)
{
    if (!set || index < 0 || index >= set->count) return 0;
    data->DevInst = index;
    return 1;
}

int SetupDiDestroyDeviceInfoList(device_set *set)
{
    free(set);
    return 1;
}

/* DEVPKEY_Device_BusReportedDeviceDesc: the description as UTF-16 with its terminator */
int SetupDiGetDevicePropertyW(device_set *set, SP_DEVINFO_DATA *data, void *key, uint32_t *type,
                              unsigned char *buffer, uint32_t size, uint32_t *required, uint32_t flags)
{
    const char *desc = set->desc[data->DevInst];
    uint32_t need = (uint32_t)(strlen(desc) + 1) * 2;
    *type = 0x12; /* DEVPROP_TYPE_STRING */
    *required = need;
    if (size < need) return 0;
    for (size_t i = 0; i <= strlen(desc); i++) { buffer[2 * i] = (unsigned char)desc[i]; buffer[2 * i + 1] = 0; }
    return 1;
}

int SetupDiGetDeviceInstanceIdA(device_set *set, SP_DEVINFO_DATA *data, char *id, uint32_t size, uint32_t *required)
{
    const char *s = set->id[data->DevInst];
    *required = (uint32_t)strlen(s) + 1;
    if (!id || size < *required) return 0;
    strcpy(id, s);
    return 1;
}
