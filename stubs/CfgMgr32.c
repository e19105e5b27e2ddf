/* Stand-in for Windows' CfgMgr32.dll, for running libUsbContorl under Mono off Windows: the device interfaces of a
   class GUID are the entries of the folder $CFGMGR32_ROOT/<guid> (the GUID in lower-case text form), so a printer is
   a file, FIFO or link made there. A missing folder, or no CFGMGR32_ROOT, is a class with no device. */
#include <dirent.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;
typedef uint32_t ULONG;
typedef uint32_t CONFIGRET;
typedef struct
{
    uint32_t Data1;
    uint16_t Data2, Data3;
    uint8_t Data4[8];
} GUID;

#define CR_SUCCESS 0
#define CR_BUFFER_SMALL 0x1A

static int is_entry(const struct dirent *entry)
{
    return strcmp(entry->d_name, ".") != 0 && strcmp(entry->d_name, "..") != 0;
}

/* The full paths of the class's interfaces as a UTF-16 multi-string (malloc'd); *length counts its characters, the
   NUL that ends the list included. */
static WCHAR *interface_list(const GUID *g, ULONG *length)
{
    const char *root = getenv("CFGMGR32_ROOT");
    char dir[4096], path[8192];
    struct dirent **entries = NULL;
    int count = -1;
    WCHAR *list = malloc(sizeof(WCHAR));
    *length = 0;
    if (root)
    {
        snprintf(dir, sizeof dir, "%s/%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", root, g->Data1, g->Data2,
                 g->Data3, g->Data4[0], g->Data4[1], g->Data4[2], g->Data4[3], g->Data4[4], g->Data4[5], g->Data4[6],
                 g->Data4[7]);
        count = scandir(dir, &entries, is_entry, alphasort);
    }
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    for (int i = 0; i < count; i++)
    {
        snprintf(path, sizeof path, "%s/%s", dir, entries[i]->d_name);
        free(entries[i]);
        size_t in_left = strlen(path), out_left = in_left * sizeof(WCHAR);
        list = realloc(list, (*length + in_left + 2) * sizeof(WCHAR));
        char *in = path, *out = (char *)(list + *length);
        iconv(cd, &in, &in_left, &out, &out_left);
        *length = (WCHAR *)out - list;
        list[(*length)++] = 0;
    }
    iconv_close(cd);
    free(entries);
    list[(*length)++] = 0;
    return list;
}

CONFIGRET CM_Get_Device_Interface_List_SizeW(ULONG *size, const GUID *guid, const WCHAR *device_id, ULONG flags)
{
    free(interface_list(guid, size));
    return CR_SUCCESS;
}

CONFIGRET CM_Get_Device_Interface_ListW(const GUID *guid, const WCHAR *device_id, WCHAR *buffer, ULONG buffer_length,
                                        ULONG flags)
{
    ULONG length;
    WCHAR *list = interface_list(guid, &length);
    CONFIGRET result = CR_BUFFER_SMALL;
    if (length <= buffer_length)
    {
        memcpy(buffer, list, length * sizeof(WCHAR));
        result = CR_SUCCESS;
    }
    free(list);
    return result;
}
