/* Stand-in for user32's MessageBoxW, which Mono on Linux lacks (RealMachine.Tell). Found by Mono
 * as libuser32.so on LD_LIBRARY_PATH; linked against libMonoSupportW.so so that the user32
 * functions Mono keeps for itself still resolve through it. There is no one to click here: it says
 * the caption and text on standard error and answers as the OK box that RealMachine.Tell shows. */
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
    (void)type;
    return 1;   /* IDOK: Tell's boxes are MB_OK (with an icon), whose one button is OK */
}
