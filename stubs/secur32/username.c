/* Stand-in for secur32's GetUserNameExW, which Mono on Linux lacks (ManorName asks it for the
 * account's display name). Found by Mono as libsecur32.so on LD_LIBRARY_PATH. It answers from
 * the account database: NameDisplay (3), the one format ManorName asks, is the GECOS full name, the
 * first field before a comma. Like Windows, a buffer too small fails, with the size needed. */
#include <errno.h>
#include <pwd.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>

#define NameDisplay 3

int GetUserNameExW(int format, uint16_t *name, uint32_t *size)
{
    char text[1024] = "";
    struct passwd *me = getpwuid(geteuid());
    if (!me || !size) return 0;
    if (format != NameDisplay) return 0;
    size_t n = me->pw_gecos ? strcspn(me->pw_gecos, ",") : 0;
    if (n == 0 || n >= sizeof text) { errno = ENOENT; return 0; }   /* ERROR_NONE_MAPPED */
    memcpy(text, me->pw_gecos, n);
    text[n] = 0;
    /* UTF-8 to UTF-16 */
    uint16_t out[1024];
    size_t o = 0;
    for (size_t i = 0; text[i] && o < 1022;) {
        unsigned char b = text[i];
        int more = b >= 0xF0 ? 3 : b >= 0xE0 ? 2 : b >= 0xC0 ? 1 : 0;
        uint32_t c = more == 3 ? b & 7 : more == 2 ? b & 15 : more == 1 ? b & 31 : b;
        for (i++; more-- > 0 && text[i]; i++) c = c << 6 | (text[i] & 63);
        if (c >= 0x10000) { c -= 0x10000; out[o++] = 0xD800 + (c >> 10); out[o++] = 0xDC00 + (c & 0x3FF); }
        else out[o++] = c;
    }
    if (!name || *size <= o) { *size = o + 1; errno = ERANGE; return 0; }   /* ERROR_MORE_DATA */
    memcpy(name, out, o * sizeof *out);
    name[o] = 0;
    *size = o;
    return 1;
}
