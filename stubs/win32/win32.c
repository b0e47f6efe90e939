/*
 * Stand-in for the Windows security APIs (advapi32, authz and kernel32), which Linux lacks. Built
 * into libadvapi32.so, libauthz.so and libkernel32.so, it exports only the entry points that the
 * SecurityEvent destination calls at run time. The Windows last error is set through errno, which
 * .NET reads for SetLastError on Linux. Each reported security event is appended as one line to
 * security-events.log in the working directory: the source name, the audit id and each string
 * parameter, separated by tabs.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>

#define ERROR_NO_TOKEN 1008

typedef struct { int Type; uint32_t Length; uint32_t Flags; intptr_t Data0; intptr_t Data1; } AUDIT_PARAM;
typedef struct { uint32_t Length; uint32_t Flags; uint16_t Count; AUDIT_PARAM *Parameters; } AUDIT_PARAMS;
typedef struct { uint32_t LowPart; int32_t HighPart; } LUID;

static uint16_t source_name[256];

/* Writes a NUL-terminated UTF-16 string as UTF-8. */
static void write_utf16(FILE *file, const uint16_t *s)
{
    for (; s && *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        }
        if (c < 0x80) {
            fputc(c, file);
        } else if (c < 0x800) {
            fputc(0xC0 | c >> 6, file);
            fputc(0x80 | (c & 0x3F), file);
        } else if (c < 0x10000) {
            fputc(0xE0 | c >> 12, file);
            fputc(0x80 | (c >> 6 & 0x3F), file);
            fputc(0x80 | (c & 0x3F), file);
        } else {
            fputc(0xF0 | c >> 18, file);
            fputc(0x80 | (c >> 12 & 0x3F), file);
            fputc(0x80 | (c >> 6 & 0x3F), file);
            fputc(0x80 | (c & 0x3F), file);
        }
    }
}

intptr_t GetCurrentThread(void) { return -2; }

intptr_t GetCurrentProcess(void) { return -1; }

/* The thread is never impersonating, so it has no token. */
int OpenThreadToken(intptr_t thread, uint32_t access, int openAsSelf, intptr_t *token)
{
    *token = 0;
    errno = ERROR_NO_TOKEN;
    return 0;
}

int OpenProcessToken(intptr_t process, uint32_t access, intptr_t *token)
{
    *token = 1;
    errno = 0;
    return 1;
}

int LookupPrivilegeValue(const uint16_t *systemName, const uint16_t *name, LUID *luid)
{
    luid->LowPart = 1;
    luid->HighPart = 0;
    errno = 0;
    return 1;
}

int AdjustTokenPrivileges(intptr_t token, int disableAll, void *newState, uint32_t length, void *previousState, uint32_t *returnLength)
{
    *returnLength = 0;
    errno = 0;
    return 1;
}

int CloseHandle(intptr_t handle)
{
    errno = 0;
    return 1;
}

int AuthzRegisterSecurityEventSource(uint32_t flags, const uint16_t *name, intptr_t *provider)
{
    int i = 0;
    for (; name[i] && i < 255; i++) {
        source_name[i] = name[i];
    }
    source_name[i] = 0;
    *provider = 1;
    errno = 0;
    return 1;
}

int AuthzReportSecurityEventFromParams(uint32_t flags, intptr_t provider, uint32_t auditId, void *sid, AUDIT_PARAMS *params)
{
    FILE *file = fopen("security-events.log", "a");
    if (!file) {
        return 0; /* errno is set by fopen */
    }
    write_utf16(file, source_name);
    fprintf(file, "\t%u", auditId);
    for (int i = 0; i < params->Count; i++) {
        fputc('\t', file);
        write_utf16(file, (const uint16_t *)params->Parameters[i].Data0);
    }
    fputc('\n', file);
    fclose(file);
    errno = 0;
    return 1;
}

int AuthzUnregisterSecurityEventSource(uint32_t flags, intptr_t *provider)
{
    *provider = 0;
    errno = 0;
    return 1;
}
