/* Stand-in for user32's MessageBoxW, which Mono on Linux lacks (RealMachine.Tell). Found by Mono
 * as libuser32.so on LD_LIBRARY_PATH; linked against libMonoSupportW.so so that the user32
 * functions Mono keeps for itself still resolve through it. There is no one to click here: it says
 * the caption and text on standard error and answers as a box closed by its default button would. */
#include <stdint.h>
#include <stdio.h>

static void say(const uint16_t *s)
{
    for (; s && *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) fputc(c, stderr);
        else if (c < 0x800) fprintf(stderr, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 63));
        else if (c < 0x10000) fprintf(stderr, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 63), 0x80 | (c & 63));
        else fprintf(stderr, "%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 63), 0x80 | (c >> 6 & 63), 0x80 | (c & 63));
    }
}

int MessageBoxW(void *owner, const uint16_t *text, const uint16_t *caption, uint32_t type)
{
    (void)owner;
    fputs("[message box] ", stderr);
    say(caption);
    fputs(": ", stderr);
    say(text);
    fputc('\n', stderr);
    fflush(stderr);
    /* No one clicks: the answer is the default button's (MB_DEFBUTTONn in bits 8-11) of the
     * buttons that the low four bits name (IDOK 1, IDCANCEL 2, IDABORT 3, IDRETRY 4, IDIGNORE 5,
     * IDYES 6, IDNO 7, IDTRYAGAIN 10, IDCONTINUE 11). */
    static const int buttons[7][4] = {{1}, {1, 2}, {3, 4, 5}, {6, 7, 2}, {6, 7}, {4, 2}, {2, 10, 11}};
    uint32_t kind = type & 0xF, button = type >> 8 & 3;
    if (kind > 6) return 1;
    while (button > 0 && buttons[kind][button] == 0) button--;
    return buttons[kind][button];
}
