/*
 * Stand-in for Windows itself: the kernel32, user32, gdi32, shell32 and ole32 entries that
 * ObveTro P/Invokes, so that the program runs under Mono on Linux. ObveTro.exe.config maps
 * those DLL names to this library (libwin32.so) with <dllmap> entries.
 *
 * Under Mono the HDC of Graphics.GetHdc() is libgdiplus's GpGraphics* and Font.ToHfont() is
 * the font's GpFont*, so the gdi32 text entries measure and draw through libgdiplus.
 * Strings arrive as UTF-8 (Mono's marshalling of non-Unicode strings); counts are UTF-16 units.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/time.h>
#include <time.h>

typedef uint16_t WCHAR16;
typedef struct { float x, y, w, h; } RectF;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int cx, cy; } SIZE;
typedef struct { int x, y; } POINT;

/* libgdiplus */
extern int GdipMeasureString(void *g, const WCHAR16 *s, int len, void *font, const RectF *layout,
                             void *format, RectF *box, int *fitted, int *lines);
extern int GdipDrawString(void *g, const WCHAR16 *s, int len, void *font, const RectF *layout,
                          void *format, void *brush);
extern int GdipCreateSolidFill(uint32_t argb, void **brush);
extern int GdipFillRectangle(void *g, void *brush, float x, float y, float w, float h);
extern int GdipDeleteBrush(void *brush);
extern int GdipStringFormatGetGenericTypographic(void **format);
extern int GdipCloneStringFormat(void *format, void **clone);
extern int GdipGetStringFormatFlags(void *format, int *flags);
extern int GdipSetStringFormatFlags(void *format, int flags);
extern int GdipReleaseDC(void *g, void *hdc);
extern int GdipGetDC(void *g, void **hdc);
extern int GdipCreateBitmapFromScan0(int w, int h, int stride, int format, void *scan0, void **bitmap);
extern int GdipDisposeImage(void *image);
typedef struct { uint32_t version; void *callback; int noThread, noCodecs; } GdiplusStartupInput;
typedef struct { void *hook, *unhook; } GdiplusStartupOutput;
extern int GdiplusStartup(uintptr_t *token, const GdiplusStartupInput *input, GdiplusStartupOutput *output);

/* ---------------- kernel32 ---------------- */

typedef struct {
    uint16_t year, month, dayOfWeek, day, hour, minute, second, milliseconds;
} SYSTEMTIME;

static void fill_time(SYSTEMTIME *st, int local)
{
    struct timeval tv;
    struct tm tm;
    gettimeofday(&tv, NULL);
    if (local) localtime_r(&tv.tv_sec, &tm); else gmtime_r(&tv.tv_sec, &tm);
    st->year = tm.tm_year + 1900;
    st->month = tm.tm_mon + 1;
    st->dayOfWeek = tm.tm_wday;
    st->day = tm.tm_mday;
    st->hour = tm.tm_hour;
    st->minute = tm.tm_min;
    st->second = tm.tm_sec;
    st->milliseconds = tv.tv_usec / 1000;
}

void GetLocalTime(SYSTEMTIME *st) { fill_time(st, 1); }
void GetSystemTime(SYSTEMTIME *st) { fill_time(st, 0); }

/* Loads the name as it is, else lib<name without .dll>.so in the folder of this library. */
void *LoadLibrary(const char *name)
{
    void *h = dlopen(name, RTLD_NOW);
    Dl_info info;
    char path[4096], *slash;
    size_t n = strlen(name);
    if (h || !dladdr((void *)LoadLibrary, &info) || !info.dli_fname)
        return h;
    if (n > 4 && strcasecmp(name + n - 4, ".dll") == 0)
        n -= 4;
    strncpy(path, info.dli_fname, sizeof path - 1);
    path[sizeof path - 1] = 0;
    slash = strrchr(path, '/');
    if (slash) slash[1] = 0; else path[0] = 0;
    if (strlen(path) + n + 8 > sizeof path)
        return NULL;
    strcat(path, "lib");
    strncat(path, name, n);
    strcat(path, ".so");
    return dlopen(path, RTLD_NOW);
}

/* No OLE drop reaches this program, so global memory is never really handed over. */
void *GlobalLock(void *h) { return h; }
int GlobalUnlock(void *h) { (void)h; return 1; }

/* ---------------- ole32 ---------------- */

int RegisterDragDrop(void *hwnd, void *target) { (void)hwnd; (void)target; return 0; }
int RevokeDragDrop(void *hwnd) { (void)hwnd; return 0; }
void ReleaseStgMedium(void *medium) { (void)medium; }

/* ---------------- user32 caret: state only, nothing is drawn ---------------- */

static struct { void *hwnd; int exists, width, height, hidden, x, y; } caret;

int CreateCaret(void *hwnd, void *bitmap, int width, int height)
{
    (void)bitmap;
    caret.hwnd = hwnd;
    caret.exists = 1;
    caret.width = width;
    caret.height = height;
    caret.hidden = 1;
    return 1;
}

int DestroyCaret(void) { int had = caret.exists; caret.exists = 0; caret.hwnd = NULL; return had; }
int ShowCaret(void *hwnd) { (void)hwnd; if (!caret.exists) return 0; if (caret.hidden > 0) caret.hidden--; return 1; }
int HideCaret(void *hwnd) { (void)hwnd; if (!caret.exists) return 0; caret.hidden++; return 1; }
int SetCaretPos(int x, int y) { caret.x = x; caret.y = y; return 1; }
int GetCaretPos(POINT *p) { p->x = caret.x; p->y = caret.y; return 1; }

/* ---------------- shell32 icons ---------------- */

/* As Shell32.cs declares it; the two name fields after these are left as they came. */
typedef struct { void *hIcon; int iIcon; uint32_t dwAttributes; } SHFILEINFO_HEAD;

#define SHGFI_SMALLICON 0x1
#define SHGFI_ICON 0x100
#define PixelFormat32bppARGB 0x26200A

void *SHGetFileInfo(const char *path, uint32_t attrs, SHFILEINFO_HEAD *info, uint32_t size, uint32_t flags)
{
    int px = (flags & SHGFI_SMALLICON) ? 16 : 32;
    void *bmp = NULL;
    (void)path; (void)attrs; (void)size;
    info->hIcon = NULL;
    info->iIcon = 0;
    info->dwAttributes = 0;
    if (flags & SHGFI_ICON) {
        int status = GdipCreateBitmapFromScan0(px, px, 0, PixelFormat32bppARGB, NULL, &bmp);
        if (status == 18) { /* GdiplusNotInitialized: no System.Drawing object made yet */
            GdiplusStartupInput in = {1, NULL, 0, 0};
            GdiplusStartupOutput out;
            uintptr_t token;
            GdiplusStartup(&token, &in, &out);
            status = GdipCreateBitmapFromScan0(px, px, 0, PixelFormat32bppARGB, NULL, &bmp);
        }
        if (status != 0)
            return NULL;
        info->hIcon = bmp;
    }
    return (void *)1;
}

int DestroyIcon(void *icon) { return icon && GdipDisposeImage(icon) == 0; }

/* ---------------- gdi32 text on a libgdiplus graphics ---------------- */

/* What each HDC has selected. Selecting its first font back (NULL here) ends the entry, so
   the next GetHdc on the same graphics starts again with black text on white. */
#define MAX_DCS 32
static struct { void *hdc, *font; int text, bk; } dcs[MAX_DCS];

static int dc_slot(void *hdc)
{
    int i, free_slot = -1;
    for (i = 0; i < MAX_DCS; i++) {
        if (dcs[i].hdc == hdc) return i;
        if (!dcs[i].hdc && free_slot < 0) free_slot = i;
    }
    if (free_slot < 0) free_slot = MAX_DCS - 1;
    dcs[free_slot].hdc = hdc;
    dcs[free_slot].font = NULL;
    dcs[free_slot].text = 0x000000;
    dcs[free_slot].bk = 0xFFFFFF;
    return free_slot;
}

void *SelectObject(void *hdc, void *obj)
{
    int i = dc_slot(hdc);
    void *old = dcs[i].font;
    dcs[i].font = obj;
    if (!obj) dcs[i].hdc = NULL;
    return old;
}

int DeleteObject(void *obj) { (void)obj; return 1; } /* the managed Font owns the GpFont */

int SetTextColor(void *hdc, int color) { int i = dc_slot(hdc), old = dcs[i].text; dcs[i].text = color; return old; }
int SetBkColor(void *hdc, int color) { int i = dc_slot(hdc), old = dcs[i].bk; dcs[i].bk = color; return old; }

static uint32_t argb(int colorref)
{
    return 0xFF000000u | ((colorref & 0xFF) << 16) | (colorref & 0xFF00) | ((colorref >> 16) & 0xFF);
}

/* UTF-8 to UTF-16; returns the number of units written (at most max). */
static int utf16(const char *s, WCHAR16 *out, int max)
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    while (*p && n < max) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000 && n + 1 < max) {
            c -= 0x10000;
            out[n++] = 0xD800 | (c >> 10);
            out[n++] = 0xDC00 | (c & 0x3FF);
        } else {
            out[n++] = c >= 0x10000 ? 0xFFFD : c;
        }
    }
    return n;
}

static void *typographic(void)
{
    static void *format;
    void *generic;
    int flags = 0;
    if (!format && GdipStringFormatGetGenericTypographic(&generic) == 0
        && GdipCloneStringFormat(generic, &format) == 0) {
        GdipGetStringFormatFlags(format, &flags);
        GdipSetStringFormatFlags(format, flags | 0x0800); /* MeasureTrailingSpaces */
    }
    return format;
}

static RectF measure(void *g, const WCHAR16 *s, int len, void *font)
{
    RectF layout = {0, 0, 0, 0}, box = {0, 0, 0, 0};
    int fitted, lines;
    GdipMeasureString(g, s, len, font, &layout, typographic(), &box, &fitted, &lines);
    return box;
}

int GetTextExtentExPoint(void *hdc, const char *str, int count, int maxExtent, int *fit, int *dx, SIZE *size)
{
    static const WCHAR16 space[] = {' '};
    int i = dc_slot(hdc), k, n, released;
    void *font = dcs[i].font;
    WCHAR16 *w;
    RectF box;
    if (!font || count < 0 || !str) return 0;
    w = malloc((count + 1) * sizeof *w);
    n = utf16(str, w, count);
    released = GdipReleaseDC(hdc, hdc) == 0;
    if (fit) *fit = 0;
    for (k = 0; k < n; k++) {
        int ext = (int)(measure(hdc, w, k + 1, font).w + 0.5f);
        if (dx) dx[k] = ext;
        if (fit && ext <= maxExtent) *fit = k + 1;
    }
    box = measure(hdc, w, n, font);
    if (n == 0) box.h = measure(hdc, space, 1, font).h;
    size->cx = (int)(box.w + 0.5f);
    size->cy = (int)(box.h + 0.5f);
    if (released) GdipGetDC(hdc, &hdc);
    free(w);
    return 1;
}

int ExtTextOut(void *hdc, int x, int y, unsigned options, const RECT *rect, const char *str, unsigned count, const int *dx)
{
    int i = dc_slot(hdc), n, released;
    void *font = dcs[i].font, *brush = NULL;
    WCHAR16 *w;
    RectF box, at;
    (void)options; (void)rect; (void)dx;
    if (!font || !str) return 0;
    w = malloc((count + 1) * sizeof *w);
    n = utf16(str, w, count);
    released = GdipReleaseDC(hdc, hdc) == 0;
    box = measure(hdc, w, n, font);
    if (GdipCreateSolidFill(argb(dcs[i].bk), &brush) == 0) {
        GdipFillRectangle(hdc, brush, x + box.x, y + box.y, box.w, box.h);
        GdipDeleteBrush(brush);
    }
    at.x = x; at.y = y; at.w = 0; at.h = 0;
    if (GdipCreateSolidFill(argb(dcs[i].text), &brush) == 0) {
        GdipDrawString(hdc, w, n, font, &at, typographic(), brush);
        GdipDeleteBrush(brush);
    }
    if (released) GdipGetDC(hdc, &hdc);
    free(w);
    return 1;
}
