/*
 * Stand-in for the Windows print spooler (winspool.drv), built as libwinspool.drv.so for Mono's
 * DllImport("winspool.drv"). It has only what PortManager calls: OpenPrinterW on the Standard
 * TCP/IP port monitor, XcvDataW "AddPort", AddPrinterW at level 2 and ClosePrinter. Ports and
 * printers are kept in winspool.txt in the working directory, one a line:
 *   port NAME HOST:PORT
 *   printer NAME PORTNAME
 * Failures are reported as the spooler does: the monitor's status from XcvData, and errno (which
 * Mono reads as the last Win32 error) with a NULL handle from AddPrinter.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define STORE "winspool.txt"
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_ALREADY_EXISTS 183
#define ERROR_UNKNOWN_PORT 1796
#define ERROR_PRINTER_ALREADY_EXISTS 1802

typedef uint16_t WCHAR;

typedef struct {
    WCHAR sztPortName[64];
    uint32_t dwVersion, dwProtocol, cbSize, dwReserved;
    WCHAR sztHostAddress[49];
    WCHAR sztSNMPCommunity[33];
    uint32_t dwDoubleSpool;
    WCHAR sztQueue[33];
    WCHAR sztIPAddress[16];
    uint8_t Reserved[540];
    uint32_t dwPortNumber, dwSNMPEnabled, dwSNMPDevIndex;
} PORT_DATA_1;

typedef struct {
    WCHAR *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    WCHAR *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2;


/* UTF-16 to ASCII, other characters as '?'; names are used as written, without spaces. */
static void narrow(const WCHAR *in, char *out, size_t size)
{
    size_t i = 0;
    for (; in && in[i] && i + 1 < size; i++)
        out[i] = (in[i] < 128 && in[i] != ' ') ? (char)in[i] : '_';
    out[i] = 0;
}

/* 1 when the store has a line "kind name ...". */
static int has(const char *kind, const char *name)
{
    char line[512], k[32], n[256];
    int found = 0;
    FILE *f = fopen(STORE, "r");
    if (!f)
        return 0;
    while (!found && fgets(line, sizeof line, f))
        found = sscanf(line, "%31s %255s", k, n) == 2 && !strcmp(k, kind) && !strcmp(n, name);
    fclose(f);
    return found;
}

static int add(const char *kind, const char *name, const char *value)
{
    FILE *f = fopen(STORE, "a");
    if (!f)
        return 0;
    fprintf(f, "%s %s %s\n", kind, name, value);
    fclose(f);
    return 1;
}

int OpenPrinterW(const WCHAR *name, void **handle, void *defaults)
{
    char narrowName[128];
    narrow(name, narrowName, sizeof narrowName);
    (void)defaults;
    if (strcmp(narrowName, ",XcvMonitor_Standard_TCP/IP_Port") != 0) {
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    *handle = malloc(1);
    return 1;
}

int ClosePrinter(void *handle)
{
    free(handle);
    return 1;
}

int XcvDataW(void *xcv, const WCHAR *dataName, const void *input, uint32_t inputSize, void *output,
             uint32_t outputSize, uint32_t *needed, uint32_t *status)
{
    char command[32], port[64], host[49], value[128];
    const PORT_DATA_1 *data = input;
    (void)xcv; (void)output; (void)outputSize;
    *needed = 0;
    narrow(dataName, command, sizeof command);
    if (strcmp(command, "AddPort") != 0 || inputSize < sizeof(PORT_DATA_1)) {
        *status = ERROR_INVALID_PARAMETER;
        return 1;
    }
    narrow(data->sztPortName, port, sizeof port);
    narrow(data->sztHostAddress, host, sizeof host);
    if (has("port", port)) {
        *status = ERROR_ALREADY_EXISTS;
        return 1;
    }
    snprintf(value, sizeof value, "%s:%u", host, data->dwPortNumber);
    *status = add("port", port, value) ? 0 : (uint32_t)errno;
    return 1;
}

void *AddPrinterW(const WCHAR *server, uint32_t level, const PRINTER_INFO_2 *info)
{
    char printer[256], port[64];
    (void)server;
    if (level != 2 || !info) {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    narrow(info->pPrinterName, printer, sizeof printer);
    narrow(info->pPortName, port, sizeof port);
    if (!has("port", port)) {
        errno = ERROR_UNKNOWN_PORT;
        return NULL;
    }
    if (has("printer", printer)) {
        errno = ERROR_PRINTER_ALREADY_EXISTS;
        return NULL;
    }
    if (!add("printer", printer, port))
        return NULL;
    return malloc(1);
}
