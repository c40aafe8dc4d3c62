/*
 * Stand-in for user32.dll's MessageBoxW, which exists only on Windows. The launcher
 * (GaldaVio.Launcher/src/Program.cs) reports its errors through it; here the caption and the
 * text go to standard error instead of a message box. Built as a shared object named user32.dll,
 * placed beside the launcher, where its DllImport finds it.
 */
#include <stdint.h>
#include <stdio.h>

/* Writes a NUL-terminated UTF-16 string as UTF-8; an unpaired surrogate becomes U+FFFD. */
static void put_utf16(const uint16_t *text)
{
    for (; text && *text; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c <= 0xDBFF && text[1] >= 0xDC00 && text[1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        else if (c >= 0xD800 && c <= 0xDFFF)
            c = 0xFFFD;
        if (c < 0x80) fputc((int)c, stderr);
        else if (c < 0x800) fprintf(stderr, "%c%c", 0xC0 | (c >> 6), 0x80 | (c & 0x3F));
        else if (c < 0x10000) fprintf(stderr, "%c%c%c", 0xE0 | (c >> 12), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
        else fprintf(stderr, "%c%c%c%c", 0xF0 | (c >> 18), 0x80 | ((c >> 12) & 0x3F), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
    }
}

/* Returns IDOK (1), the answer of a box with only an OK button. */
int MessageBoxW(void *window, const uint16_t *text, const uint16_t *caption, uint32_t type)
{
    (void)window;
    (void)type;
    put_utf16(caption);
    fputs(": ", stderr);
    put_utf16(text);
    fputc('\n', stderr);
    fflush(stderr);
    return 1;
}
