/* Stand-in for Windows user32.dll, shell32.dll, gdi32.dll and ole32.dll: the calls that
 * WindowsAPI.cs and SystemParametersMonitor.cs declare. One source, built as each of the four
 * libraries. Window calls on Mono's window handles do what they can and report success; the
 * clipboard reads the X clipboard (xclip); the folder dialog lets the user pick a folder with
 * zenity. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "utf16.h"

/* ---- user32: windows ---- */
int32_t SetClassLongW(void *hwnd, int index, int32_t value) { return 1; }
intptr_t SetWindowLongPtrW(void *hwnd, int index, intptr_t value) { return 0; }
intptr_t CallWindowProcW(void *proc, void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam) { return 0; }
typedef struct { int32_t left, top, right, bottom; } RECT;
int GetWindowRect(void *hwnd, RECT *rect) { memset(rect, 0, sizeof *rect); return 1; }
int MoveWindow(void *hwnd, int x, int y, int w, int h, int repaint) { return 1; }
int SendMessageW(void *hwnd, int msg, int wparam, int lparam) { return 0; }
int PostMessageW(void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam) { return 1; }
int SetWindowTextW(void *hwnd, const WCHAR *text) { return 1; }
int ShowWindow(void *hwnd, int cmd) { return 1; }
int SetForegroundWindow(void *hwnd) { return 1; }
int GetSystemMetrics(int index) { return 0; } /* SM_REMOTESESSION: a local session */
typedef struct { int32_t fIcon, xHotspot, yHotspot; void *hbmMask, *hbmColor; } ICONINFO;
int GetIconInfo(void *icon, ICONINFO *info) { memset(info, 0, sizeof *info); return 0; }

/* ---- user32: clipboard, CF_TEXT only ---- */
static char *clipboard;

int OpenClipboard(void *owner)
{
    FILE *p = popen("xclip -o -selection clipboard 2>/dev/null", "r");
    size_t len = 0, cap = 256;
    free(clipboard);
    clipboard = malloc(cap);
    if (p) {
        size_t n;
        while ((n = fread(clipboard + len, 1, cap - len - 1, p)) > 0) {
            len += n;
            if (cap - len < 2) clipboard = realloc(clipboard, cap *= 2);
        }
        pclose(p);
    }
    clipboard[len] = 0;
    return 1;
}
int IsClipboardFormatAvailable(uint32_t format) { return format == 1 && clipboard && clipboard[0]; }
void *GetClipboardData(uint32_t format) { return format == 1 ? clipboard : NULL; }
int CloseClipboard(void) { return 1; }

/* ---- gdi32, ole32 ---- */
int DeleteObject(void *object) { return 1; }
void CoTaskMemFree(void *p) { free(p); }

/* ---- shell32: folder dialog. A PIDL here is a malloc'd UTF-8 path. ---- */
int SHGetSpecialFolderLocation(void *owner, int folder, void **pidl)
{
    *pidl = strdup("/");
    return 0;
}

typedef struct {
    void *hwndOwner, *pidlRoot, *pszDisplayName;
    const WCHAR *lpszTitle;
    uint32_t ulFlags;
    void *lpfn;
    intptr_t lParam;
    int iImage;
} BROWSEINFO;

/* single quotes for the shell */
static void quote(char *dst, size_t size, const char *src)
{
    size_t o = 0;
    dst[o++] = '\'';
    for (; *src && o + 5 < size; src++) {
        if (*src == '\'') { memcpy(dst + o, "'\\''", 4); o += 4; }
        else dst[o++] = *src;
    }
    dst[o++] = '\'';
    dst[o] = 0;
}

void *SHBrowseForFolderW(BROWSEINFO *bi)
{
    char *title = utf16_to_utf8(bi->lpszTitle);
    char *initial = utf16_to_utf8((const WCHAR *)bi->lParam);
    char qt[1024], qi[4200], cmd[6000];
    quote(qt, sizeof qt, title);
    quote(qi, sizeof qi, initial[0] ? initial : ".");
    snprintf(cmd, sizeof cmd, "zenity --file-selection --directory --title=%s --filename=%s/ 2>/dev/null", qt, qi);
    free(title);
    free(initial);
    FILE *p = popen(cmd, "r");
    char path[4096] = "";
    if (!p) return NULL;
    if (!fgets(path, sizeof path, p)) path[0] = 0;
    int rc = pclose(p);
    path[strcspn(path, "\n")] = 0;
    return rc == 0 && path[0] ? strdup(path) : NULL;
}

int SHGetPathFromIDListW(void *pidl, WCHAR *path)
{
    if (!pidl) return 0;
    utf8_to_utf16((const char *)pidl, path, 260);
    return 1;
}

int SHCreateItemFromParsingName(const WCHAR *path, void *bc, void *riid, void **ppv)
{
    *ppv = NULL;
    return (int)0x80004001; /* E_NOTIMPL: no thumbnails */
}
