/*
 * Stand-in for Windows' SetupAPI and registry (setupapi.dll, advapi32.dll), which Linux lacks; not part of the
 * product. Only the calls that src/UsbDevice/ComDeviceEnumerator.cs declares, with its signatures. The COM ports that
 * "Windows" knows are the lines of setupapi-ports.txt in the working directory:
 *     PortName|DeviceDesc|BusReportedDeviceDescription|FriendlyName|InstanceId
 * An empty field is a property that can't be read. SetupDiRemoveDevice deletes its port's line from that file.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define PORTS_FILE "setupapi-ports.txt"
#define FIELD_COUNT 5
#define LINE_SIZE 1024
#define PORT_NAME 0
#define DEVICE_DESC 1
#define BUS_REPORTED_DEVICE_DESC 2
#define FRIENDLY_NAME 3
#define INSTANCE_ID 4
#define SPDRP_DEVICEDESC 0x00000000
#define SPDRP_FRIENDLYNAME 0x0000000C
#define DEVPKEY_DEVICE_BUS_REPORTED_DEVICE_DESC_PID 4
#define REG_SZ 1
#define DEVPROP_TYPE_STRING 0x12
#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_DATA 13
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259

typedef struct
{
    uint32_t data1;
    uint16_t data2;
    uint16_t data3;
    uint8_t data4[8];
} Guid;

typedef struct
{
    uint32_t cbSize;
    Guid classGuid;
    uint32_t devInst;
    uintptr_t reserved;
} SpDevInfoData;

typedef struct
{
    Guid fmtId;
    uint32_t pid;
} DevPropKey;

typedef struct
{
    char line[LINE_SIZE];
    char fields[FIELD_COUNT][LINE_SIZE];
} Port;

typedef struct
{
    uint32_t count;
    Port *ports;
} DeviceInfoSet;

static const Guid PORTS_CLASS_GUID = { 0x4d36e978, 0xe325, 0x11ce, { 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18 } };
static const Guid DEVPKEY_DEVICE_BUS_REPORTED_DEVICE_DESC_FMTID =
    { 0x540b947e, 0x8b40, 0x45bc, { 0xa8, 0xa2, 0x6a, 0x0b, 0x89, 0x4c, 0xbd, 0xa2 } };

static int fail(int error)
{
    errno = error;
    return 0;
}

static Port *port_of(DeviceInfoSet *set, const SpDevInfoData *data)
{
    return set != NULL && data != NULL && data->devInst < set->count ? &set->ports[data->devInst] : NULL;
}

static int read_line(FILE *file, char *line)
{
    if (fgets(line, LINE_SIZE, file) == NULL)
    {
        return 0;
    }
    line[strcspn(line, "\r\n")] = '\0';
    return 1;
}

/* A UTF-8 field as UTF-16LE with its terminator; sizes in bytes. */
static int copy_utf16(const char *text, uint8_t *buffer, uint32_t bufferSize, uint32_t *requiredSize)
{
    uint16_t units[LINE_SIZE];
    uint32_t count = 0;
    for (const unsigned char *c = (const unsigned char *)text; *c != '\0'; c++)
    {
        uint16_t unit = *c;
        if (*c >= 0xE0 && c[1] != '\0' && c[2] != '\0')
        {
            unit = (uint16_t)(((c[0] & 0x0F) << 12) | ((c[1] & 0x3F) << 6) | (c[2] & 0x3F));
            c += 2;
        }
        else if (*c >= 0xC0 && c[1] != '\0')
        {
            unit = (uint16_t)(((c[0] & 0x1F) << 6) | (c[1] & 0x3F));
            c += 1;
        }
        units[count++] = unit;
    }
    units[count++] = 0;
    if (requiredSize != NULL)
    {
        *requiredSize = count * 2;
    }
    if (buffer == NULL || bufferSize < count * 2)
    {
        return 0;
    }
    for (uint32_t index = 0; index < count; index++)
    {
        buffer[2 * index] = (uint8_t)units[index];
        buffer[2 * index + 1] = (uint8_t)(units[index] >> 8);
    }
    return 1;
}

static int get_utf16_property(const char *text, uint8_t *buffer, uint32_t bufferSize, uint32_t *requiredSize)
{
    if (text == NULL || text[0] == '\0')
    {
        return fail(ERROR_INVALID_DATA);
    }
    return copy_utf16(text, buffer, bufferSize, requiredSize) ? 1 : fail(ERROR_INSUFFICIENT_BUFFER);
}

int SetupDiClassGuidsFromName(const char *className, Guid *classGuids, uint32_t classGuidsSize, uint32_t *requiredSize)
{
    if (className == NULL || strcasecmp(className, "Ports") != 0)
    {
        return fail(EINVAL);
    }
    *requiredSize = 1;
    if (classGuidsSize < 1)
    {
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    classGuids[0] = PORTS_CLASS_GUID;
    return 1;
}

void *SetupDiGetClassDevs(const Guid *classGuid, uint32_t enumerator, uint32_t parent, uint32_t flags)
{
    DeviceInfoSet *set = calloc(1, sizeof(DeviceInfoSet));
    FILE *file = memcmp(classGuid, &PORTS_CLASS_GUID, sizeof(Guid)) == 0 ? fopen(PORTS_FILE, "r") : NULL;
    if (set == NULL || file == NULL)
    {
        return set;
    }
    char line[LINE_SIZE];
    while (read_line(file, line))
    {
        if (line[0] == '\0')
        {
            continue;
        }
        Port *ports = realloc(set->ports, (set->count + 1) * sizeof(Port));
        if (ports == NULL)
        {
            break;
        }
        set->ports = ports;
        Port *port = &set->ports[set->count++];
        memset(port, 0, sizeof(Port));
        strcpy(port->line, line);
        char *field = line;
        for (int index = 0; index < FIELD_COUNT && field != NULL; index++)
        {
            char *next = strchr(field, '|');
            if (next != NULL)
            {
                *next++ = '\0';
            }
            strcpy(port->fields[index], field);
            field = next;
        }
    }
    fclose(file);
    return set;
}

int SetupDiEnumDeviceInfo(DeviceInfoSet *set, uint32_t memberIndex, SpDevInfoData *data)
{
    if (set == NULL || memberIndex >= set->count)
    {
        return fail(ERROR_NO_MORE_ITEMS);
    }
    data->classGuid = PORTS_CLASS_GUID;
    data->devInst = memberIndex;
    return 1;
}

int SetupDiDestroyDeviceInfoList(DeviceInfoSet *set)
{
    if (set != NULL)
    {
        free(set->ports);
        free(set);
    }
    return 1;
}

/* The registry key of a device is its port. */
void *SetupDiOpenDevRegKey(DeviceInfoSet *set, SpDevInfoData *data, uint32_t scope, uint32_t hwProfile, uint32_t keyType, uint32_t samDesired)
{
    Port *port = port_of(set, data);
    if (port == NULL)
    {
        fail(ERROR_INVALID_DATA);
    }
    return port;
}

int RegQueryValueExW(Port *key, const uint16_t *valueName, int reserved, uint32_t *type, uint8_t *data, uint32_t *dataSize)
{
    static const char PORT_NAME_VALUE[] = "PortName";
    for (int index = 0; index < (int)sizeof(PORT_NAME_VALUE); index++)
    {
        if (valueName[index] != (uint16_t)PORT_NAME_VALUE[index])
        {
            return ERROR_FILE_NOT_FOUND;
        }
    }
    if (key == NULL || key->fields[PORT_NAME][0] == '\0')
    {
        return ERROR_FILE_NOT_FOUND;
    }
    *type = REG_SZ;
    if (!copy_utf16(key->fields[PORT_NAME], data, *dataSize, dataSize))
    {
        return data == NULL ? ERROR_SUCCESS : ERROR_MORE_DATA;
    }
    return ERROR_SUCCESS;
}

int RegCloseKey(void *key)
{
    return ERROR_SUCCESS;
}

int SetupDiGetDeviceRegistryProperty(DeviceInfoSet *set, SpDevInfoData *data, uint32_t property, uint32_t *regDataType,
                                     uint8_t *buffer, uint32_t bufferSize, uint32_t *requiredSize)
{
    Port *port = port_of(set, data);
    *regDataType = REG_SZ;
    if (port == NULL || (property != SPDRP_DEVICEDESC && property != SPDRP_FRIENDLYNAME))
    {
        return fail(ERROR_INVALID_DATA);
    }
    return get_utf16_property(port->fields[property == SPDRP_DEVICEDESC ? DEVICE_DESC : FRIENDLY_NAME], buffer, bufferSize, requiredSize);
}

int SetupDiGetDevicePropertyW(DeviceInfoSet *set, SpDevInfoData *data, const DevPropKey *propertyKey, uint32_t *propertyType,
                              uint8_t *buffer, uint32_t bufferSize, uint32_t *requiredSize, uint32_t flags)
{
    Port *port = port_of(set, data);
    *propertyType = DEVPROP_TYPE_STRING;
    if (port == NULL || propertyKey->pid != DEVPKEY_DEVICE_BUS_REPORTED_DEVICE_DESC_PID ||
        memcmp(&propertyKey->fmtId, &DEVPKEY_DEVICE_BUS_REPORTED_DEVICE_DESC_FMTID, sizeof(Guid)) != 0)
    {
        return fail(ERROR_INVALID_DATA);
    }
    return get_utf16_property(port->fields[BUS_REPORTED_DEVICE_DESC], buffer, bufferSize, requiredSize);
}

int SetupDiGetDeviceInstanceId(DeviceInfoSet *set, SpDevInfoData *data, char *instanceId, uint32_t instanceIdSize, uint32_t *requiredSize)
{
    Port *port = port_of(set, data);
    if (port == NULL || port->fields[INSTANCE_ID][0] == '\0')
    {
        return fail(ERROR_INVALID_DATA);
    }
    *requiredSize = (uint32_t)strlen(port->fields[INSTANCE_ID]) + 1;
    if (instanceId == NULL || instanceIdSize < *requiredSize)
    {
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    strcpy(instanceId, port->fields[INSTANCE_ID]);
    return 1;
}

/* Deletes the port's line from the file; the open set keeps its entries, so the caller's indexes stay valid. */
int SetupDiRemoveDevice(DeviceInfoSet *set, const SpDevInfoData *data)
{
    Port *port = port_of(set, data);
    FILE *file = port != NULL ? fopen(PORTS_FILE, "r") : NULL;
    if (file == NULL)
    {
        return fail(ENOENT);
    }
    char *kept = NULL;
    size_t keptSize = 0;
    FILE *keptLines = open_memstream(&kept, &keptSize);
    char line[LINE_SIZE];
    int removed = 0;
    while (read_line(file, line))
    {
        if (!removed && strcmp(line, port->line) == 0)
        {
            removed = 1;
        }
        else
        {
            fprintf(keptLines, "%s\n", line);
        }
    }
    fclose(file);
    fclose(keptLines);
    if (removed && (file = fopen(PORTS_FILE, "w")) != NULL)
    {
        fwrite(kept, 1, keptSize, file);
        fclose(file);
    }
    free(kept);
    return removed ? 1 : fail(ENOENT);
}
