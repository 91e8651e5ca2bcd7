/* Stand-in for the Windows host (kernel32, user32, shell32 and ntshrui) on X11.
 * It holds only the functions that src/Program.cs calls. A window handle is an
 * X window id; the desktop's windows are the root window's children, and the
 * property sheet that SHObjectProperties opens is an xmessage window.
 * Built into libwin32.so by netshprop.csproj; App.config maps the DLLs to it. */
#include <X11/Xlib.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int (*EnumWindowsProc)(void *hwnd, int lParam);

#define SHOP_FILEPATH 2
#define OSVERSIONINFO_SIZE (5 * 4 + 128 * 2)

/* ntshrui's string table on a Windows 7 host. */
static const struct { unsigned id; const char *text; } ntshrui_strings[] = { { 3200, "Sharing" } };
static int ntshrui_module;

/* Converts a UTF-16 string to UTF-8 in out, which holds size bytes. */
static void to_utf8(const WCHAR *s, char *out, size_t size)
{
    size_t n = 0;
    for (; s && *s && n + 5 < size; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | c >> 6);
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | c >> 18);
            out[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
        }
        if (c >= 0x80)
            out[n++] = (char)(0x80 | (c & 0x3F));
    }
    out[n] = 0;
}

void *LoadLibraryEx(const WCHAR *lpFileName, void *hFile, unsigned dwFlags)
{
    char name[PATH_MAX];
    to_utf8(lpFileName, name, sizeof name);
    if (strcasecmp(name, "ntshrui") == 0 || strcasecmp(name, "ntshrui.dll") == 0)
        return &ntshrui_module;
    return NULL;
}

int FreeLibrary(void *hLibModule)
{
    return hLibModule == &ntshrui_module;
}

int LoadStringW(void *hInstance, unsigned uID, WCHAR *lpBuffer, int nBufferMax)
{
    const char *text = "";
    int n = 0;
    for (size_t i = 0; hInstance == &ntshrui_module && i < sizeof ntshrui_strings / sizeof *ntshrui_strings; i++)
        if (ntshrui_strings[i].id == uID)
            text = ntshrui_strings[i].text;
    if (nBufferMax <= 0)
        return 0;
    for (; text[n] && n < nBufferMax - 1; n++)
        lpBuffer[n] = (unsigned char)text[n];
    lpBuffer[n] = 0;
    return n;
}

int GetVersionExW(int32_t *o)
{
    if (o[0] != OSVERSIONINFO_SIZE)
        return 0;
    o[1] = 6;       /* dwMajorVersion */
    o[2] = 1;       /* dwMinorVersion */
    o[3] = 7601;    /* dwBuildNumber */
    o[4] = 2;       /* dwPlatformId: VER_PLATFORM_WIN32_NT */
    memset(o + 5, 0, 128 * sizeof(WCHAR));
    return 1;
}

int EnumWindows(EnumWindowsProc callPtr, void *lPar)
{
    Display *display = XOpenDisplay(NULL);
    Window root, parent, *children = NULL;
    unsigned count = 0;
    if (!display)
        return 0;
    XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count);
    for (unsigned i = 0; i < count; i++)
        if (!callPtr((void *)(uintptr_t)children[i], (int)(intptr_t)lPar))
            break;
    if (children)
        XFree(children);
    XCloseDisplay(display);
    return 1;
}

int SHObjectProperties(void *hwnd, int shopObjectType, const WCHAR *pszObjectName, const WCHAR *pszPropertyPage)
{
    char path[PATH_MAX], full[PATH_MAX], page[256], title[PATH_MAX + 300];
    Display *display;
    to_utf8(pszObjectName, path, sizeof path);
    to_utf8(pszPropertyPage, page, sizeof page);
    if (shopObjectType != SHOP_FILEPATH || !realpath(path, full))
        return 0;
    if (!(display = XOpenDisplay(NULL)))
        return 0;
    XCloseDisplay(display);
    /* A page the sheet doesn't have opens its first page, General. */
    snprintf(title, sizeof title, "%s Properties - %s", strrchr(full, '/') + 1,
             strcmp(page, "Sharing") == 0 ? page : "General");
    pid_t pid = fork();
    if (pid == 0) {
        execlp("xmessage", "xmessage", "-title", title, full, (char *)NULL);
        _exit(127);
    }
    return pid > 0;
}
