/* Stand-in for the Windows DLL exports the service calls (user32, kernel32, wtsapi32, advapi32,
 * powrprof). Built as lib<dll>.so next to ContextService.exe. It works from and records into the
 * folder named by STANDIN_HOST_DIR:
 *   input           its modification time is the time of the last user input
 *   display         written "off" when the display is switched off, "on" when it is turned on;
 *                   switching fails when it cannot be written
 *   session         present while a user is logged on at the console
 *   processes.log   one line per process started in the user's session
 *   power_requests  one "TYPE program" line per power request held (TYPE: DISPLAY, SYSTEM,
 *                   AWAYMODE, EXECUTION)
 */
#define _GNU_SOURCE
#include <errno.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

extern char **environ;

static const char *host_path(const char *name, char *buffer, size_t size)
{
    const char *dir = getenv("STANDIN_HOST_DIR");
    snprintf(buffer, size, "%s/%s", dir ? dir : ".", name);
    return buffer;
}

static int write_host_file(const char *name, const char *text, const char *mode)
{
    char path[4096];
    FILE *file = fopen(host_path(name, path, sizeof path), mode);
    if (file) {
        fputs(text, file);
        fclose(file);
    }
    return file != NULL;
}

static int64_t monotonic_ms(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (int64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000;
}

/* user32 */
typedef struct { uint32_t cbSize; uint32_t dwTime; } LASTINPUTINFO;

int GetLastInputInfo(LASTINPUTINFO *info)
{
    char path[4096];
    struct stat input;
    struct timespec now;
    if (info == NULL || info->cbSize != sizeof *info)
        return 0;
    if (stat(host_path("input", path, sizeof path), &input) != 0) {
        info->dwTime = 0;
        return 1;
    }
    clock_gettime(CLOCK_REALTIME, &now);
    int64_t age = ((int64_t)now.tv_sec - input.st_mtim.tv_sec) * 1000 + (now.tv_nsec - input.st_mtim.tv_nsec) / 1000000;
    info->dwTime = (uint32_t)(monotonic_ms() - (age < 0 ? 0 : age));
    return 1;
}

#define WM_SYSCOMMAND 0x0112
#define SC_MONITORPOWER 0xF170

int PostMessage(intptr_t window, uint32_t message, intptr_t wParam, intptr_t lParam)
{
    (void)window;
    if (message == WM_SYSCOMMAND && wParam == SC_MONITORPOWER)
        return write_host_file("display", lParam == 2 ? "off\n" : "on\n", "w");
    return 1;
}

/* kernel32 */
#define ES_DISPLAY_REQUIRED 0x00000002u

static uint32_t execution_state;

uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t previous = execution_state;
    if (flags & ES_DISPLAY_REQUIRED)
        write_host_file("display", "on\n", "w");
    execution_state = flags;
    return previous;
}

uint32_t WTSGetActiveConsoleSessionId(void)
{
    char path[4096];
    struct stat session;
    return stat(host_path("session", path, sizeof path), &session) == 0 ? 1 : 0xFFFFFFFFu;
}

int CloseHandle(intptr_t handle)
{
    return handle != 0;
}

/* wtsapi32 */
int WTSQueryUserToken(uint32_t session, intptr_t *token)
{
    if (session == 0xFFFFFFFFu) {
        errno = 1008; /* ERROR_NO_TOKEN */
        return 0;
    }
    *token = (intptr_t)session;
    return 1;
}

/* advapi32: the command line is UTF-16; the process is started when its program is here. */
typedef struct { intptr_t hProcess, hThread; uint32_t dwProcessId, dwThreadId; } PROCESS_INFORMATION;

int CreateProcessAsUser(intptr_t token, const uint16_t *application, const uint16_t *commandLine,
                        void *processAttributes, void *threadAttributes, int inheritHandles,
                        uint32_t flags, void *environment, const uint16_t *directory,
                        void *startupInfo, PROCESS_INFORMATION *information)
{
    char line[4096], *argv[64], *cursor = line;
    size_t length = 0;
    int argc = 0, started;
    pid_t pid;
    (void)application; (void)processAttributes; (void)threadAttributes; (void)inheritHandles;
    (void)flags; (void)environment; (void)directory; (void)startupInfo;
    if (token == 0 || commandLine == NULL) {
        errno = 6; /* ERROR_INVALID_HANDLE */
        return 0;
    }
    while (commandLine[length] && length < sizeof line - 1) {
        line[length] = commandLine[length] < 128 ? (char)commandLine[length] : '?';
        length++;
    }
    line[length] = 0;
    char record[4200];
    snprintf(record, sizeof record, "%s\n", line);
    write_host_file("processes.log", record, "a");
    while (*cursor && argc < 63) {
        while (*cursor == ' ') cursor++;
        if (!*cursor) break;
        char quote = *cursor == '"' ? '"' : ' ';
        if (quote == '"') cursor++;
        argv[argc++] = cursor;
        while (*cursor && *cursor != quote) cursor++;
        if (*cursor) *cursor++ = 0;
    }
    argv[argc] = NULL;
    started = argc > 0 && posix_spawnp(&pid, argv[0], NULL, NULL, argv, environ) == 0;
    if (!started) {
        errno = 2; /* ERROR_FILE_NOT_FOUND */
        return 0;
    }
    information->hProcess = pid;
    information->hThread = pid;
    information->dwProcessId = (uint32_t)pid;
    information->dwThreadId = (uint32_t)pid;
    return 1;
}

/* powrprof: GetPowerRequestList gives a count, one offset per request, and per request one
 * counter per request type followed by the program's path in UTF-16. */
#define GET_POWER_REQUEST_LIST 45
#define STATUS_SUCCESS 0u
#define STATUS_BUFFER_TOO_SMALL 0xC0000023u
#define STATUS_NOT_IMPLEMENTED 0xC0000002u

uint32_t CallNtPowerInformation(int level, void *input, uint32_t inputLength, void *output, uint32_t outputLength)
{
    static const char *types[] = { "DISPLAY", "SYSTEM", "AWAYMODE", "EXECUTION" };
    char path[4096], type[32], program[1024];
    uintptr_t count = 0;
    size_t used;
    (void)input; (void)inputLength;
    if (level != GET_POWER_REQUEST_LIST)
        return STATUS_NOT_IMPLEMENTED;
    FILE *file = fopen(host_path("power_requests", path, sizeof path), "r");
    if (file) {
        while (fscanf(file, "%31s %1023[^\n]", type, program) == 2)
            count++;
        rewind(file);
    }
    used = sizeof(uintptr_t) * (count + 1);
    if (outputLength < used) {
        if (file) fclose(file);
        return STATUS_BUFFER_TOO_SMALL;
    }
    char *buffer = output;
    ((uintptr_t *)buffer)[0] = count;
    for (uintptr_t i = 0; file && i < count && fscanf(file, "%31s %1023[^\n]", type, program) == 2; i++) {
        size_t nameLength = strlen(program);
        size_t size = 4 * sizeof(int32_t) + 2 * (nameLength + 1);
        if (used + size > outputLength) {
            fclose(file);
            return STATUS_BUFFER_TOO_SMALL;
        }
        ((uintptr_t *)buffer)[i + 1] = used;
        int32_t *counters = (int32_t *)(buffer + used);
        for (int t = 0; t < 4; t++)
            counters[t] = strcmp(type, types[t]) == 0;
        uint16_t *name = (uint16_t *)(counters + 4);
        for (size_t c = 0; c <= nameLength; c++)
            name[c] = (unsigned char)program[c];
        used += size;
    }
    if (file) fclose(file);
    return STATUS_SUCCESS;
}
