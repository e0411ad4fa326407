/* UTF-16 (Windows' wide strings) and UTF-8 (Mono's strings on Linux), for the Windows stand-ins. */
#include <stdint.h>
#include <stdlib.h>

typedef uint16_t WCHAR;

static char *utf16_to_utf8(const WCHAR *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = 0xC0 | (c >> 6); *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | (c >> 12); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | (c >> 18); *o++ = 0x80 | ((c >> 12) & 0x3F); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return out;
}

/* UTF-8 to UTF-16 into out (capacity in characters); returns the characters written */
static size_t utf8_to_utf16(const char *s, WCHAR *out, size_t cap)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p && n + 2 < cap) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = ((c & 7) << 18) | ((p[0] & 0x3F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0) { c = ((c & 15) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = ((c & 31) << 6) | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) { c -= 0x10000; out[n++] = 0xD800 + (c >> 10); out[n++] = 0xDC00 + (c & 0x3FF); }
        else out[n++] = (WCHAR)c;
    }
    out[n] = 0;
    return n;
}
