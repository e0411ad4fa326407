/* Stand-in for Windows kernel32.dll (reached through the dllmap in the exe's .config): INI files
 * (IniFile.cs), CreateProcess (ProcessStarter.cs: the target .exe runs under mono), the driver
 * module look-up (LoadLibrary/GetModuleFileName/FreeLibrary: "X.dll" is the file of that name
 * beside the program), process and session ids, and the global memory lock the clipboard uses. */
#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include "utf16.h"

/* ---- INI files: [section] and key=value lines, names compared without case ---- */
static char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *s = malloc(n + 1);
    n = (long)fread(s, 1, n, f);
    s[n] = 0;
    fclose(f);
    return s;
}

static char *trim(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *out, int size, const char *path)
{
    char *text = read_file(path), *line, *save = NULL;
    int in_section = 0, found = 0;
    snprintf(out, size, "%s", def ? def : "");
    for (line = text ? strtok_r(text, "\n", &save) : NULL; line && !found; line = strtok_r(NULL, "\n", &save)) {
        char *l = trim(line);
        if (*l == '[') {
            char *end = strchr(l, ']');
            if (end) *end = 0;
            in_section = strcasecmp(trim(l + 1), section) == 0;
        } else if (in_section && *l != ';' && *l != '#') {
            char *eq = strchr(l, '=');
            if (eq) {
                *eq = 0;
                if (strcasecmp(trim(l), key) == 0) {
                    snprintf(out, size, "%s", trim(eq + 1));
                    found = 1;
                }
            }
        }
    }
    free(text);
    return (int)strlen(out);
}

long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    char *text = read_file(path), *line, *save = NULL;
    size_t cap = (text ? strlen(text) : 0) + strlen(section) + strlen(key) + (value ? strlen(value) : 0) + 16;
    char *out = calloc(1, cap);
    int in_section = 0, section_seen = 0, written = 0;
    for (line = text ? strtok_r(text, "\n", &save) : NULL; line; line = strtok_r(NULL, "\n", &save)) {
        char copy[4096];
        snprintf(copy, sizeof copy, "%s", line);
        char *l = trim(copy);
        if (*l == '[') {
            if (in_section && !written && value) { sprintf(out + strlen(out), "%s=%s\n", key, value); written = 1; }
            char *end = strchr(l, ']');
            if (end) *end = 0;
            in_section = strcasecmp(trim(l + 1), section) == 0;
            section_seen |= in_section;
        } else if (in_section) {
            char *eq = strchr(l, '=');
            if (eq) {
                *eq = 0;
                if (strcasecmp(trim(l), key) == 0) {
                    if (value && !written) { sprintf(out + strlen(out), "%s=%s\n", key, value); written = 1; }
                    continue;
                }
            }
        }
        strcat(out, line);
        strcat(out, "\n");
    }
    if (!written && value) {
        if (!section_seen) sprintf(out + strlen(out), "[%s]\n", section);
        else if (!in_section) { /* the section ended earlier: append it again */ sprintf(out + strlen(out), "[%s]\n", section); }
        sprintf(out + strlen(out), "%s=%s\n", key, value);
    }
    FILE *f = fopen(path, "wb");
    if (f) { fputs(out, f); fclose(f); }
    free(text);
    free(out);
    return f != NULL;
}

/* ---- processes ---- */
typedef struct { void *hProcess, *hThread; int32_t dwProcessId, dwThreadId; } PROCESS_INFORMATION;

/* The application runs under mono, detached, in the given folder; its arguments are the words of
 * the command line after the application's own path. */
int CreateProcess(const char *application, const WCHAR *command_line, void *pa, void *ta, int inherit,
                  uint32_t flags, void *env, const char *directory, void *startup, PROCESS_INFORMATION *info)
{
    char *app = realpath(application, NULL);
    if (!app) return 0;
    char *cmd = utf16_to_utf8(command_line);
    char *args[64] = { "mono", app };
    int argc = 2;
    char *rest = cmd;
    if (*rest == '"') { rest = strchr(rest + 1, '"'); rest = rest ? rest + 1 : cmd + strlen(cmd); }
    else rest += strcspn(rest, " ");
    for (char *save = NULL, *w = strtok_r(rest, " ", &save); w && argc < 63; w = strtok_r(NULL, " ", &save))
        args[argc++] = w;
    args[argc] = NULL;
    pid_t pid = fork();
    if (pid == 0) {
        setsid();
        if (directory && chdir(directory) != 0) _exit(127);
        execvp("mono", args);
        _exit(127);
    }
    free(app);
    free(cmd);
    if (pid < 0) return 0;
    memset(info, 0, sizeof *info);
    info->dwProcessId = pid;
    return 1;
}

int CloseHandle(void *handle) { return 1; } /* the process information carries no handles here */
uint32_t GetCurrentProcessId(void) { return (uint32_t)getpid(); }
int ProcessIdToSessionId(uint32_t pid, uint32_t *session) { *session = (uint32_t)getsid((pid_t)pid); return 1; }

/* ---- driver modules: "X.dll" is the file of that name in this library's folder ---- */
void *LoadLibrary(const WCHAR *name)
{
    Dl_info self;
    char *file = utf16_to_utf8(name), *dir, path[4096];
    dladdr((void *)LoadLibrary, &self);
    dir = strdup(self.dli_fname);
    *strrchr(dir, '/') = 0;
    snprintf(path, sizeof path, "%s/%s", dir, file);
    free(dir);
    free(file);
    return access(path, R_OK) == 0 ? strdup(path) : NULL;
}

int GetModuleFileName(void *module, WCHAR *out, int size)
{
    const unsigned char *p = module;
    int n = 0;
    while (p && *p && n + 1 < size) out[n++] = *p++; /* the folder names are ASCII here */
    out[n] = 0;
    return n;
}

int FreeLibrary(void *module) { free(module); return 1; }

/* ---- global memory: handles are plain pointers ---- */
void *GlobalLock(void *mem) { return mem; }
int GlobalUnlock(void *mem) { return 1; }
