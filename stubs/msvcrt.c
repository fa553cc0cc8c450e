/*
 * msvcrt.c - stand-in for swscanf from msvcrt.dll, as used by the fire-alarm panel tools
 * when reading a panel log. This is a plain replacement written for running under Mono,
 * not the real C runtime. Mono marshals CharSet.Unicode strings as UTF-16, while glibc's
 * swscanf reads 32-bit wchar_t, so this version works on 16-bit units.
 *
 * Supported: %d (optional sign, decimal, into int *), %c and %Nc (copies up to N units,
 * default 1, into an unsigned short buffer, no terminator, stops early at the end of the
 * input), %%, white space (matches any amount of input white space, including none) and
 * literal characters. Returns the number of converted fields, or -1 when the input ends
 * before the first conversion.
 */
#include <stdarg.h>

static int is_space(unsigned short c)
{
    return c == ' ' || c == '\t' || c == '\n' || c == '\v' || c == '\f' || c == '\r';
}

static int is_digit(unsigned short c)
{
    return c >= '0' && c <= '9';
}

int swscanf(const unsigned short *ws, const unsigned short *fmt, ...)
{
    va_list ap;
    int count = 0;
    int input_ended = 0;

    va_start(ap, fmt);
    while (*fmt != 0) {
        if (is_space(*fmt)) {
            while (is_space(*fmt))
                fmt++;
            while (is_space(*ws))
                ws++;
            continue;
        }
        if (*fmt != '%' || fmt[1] == '%') {
            if (*fmt == '%') {
                /* like glibc, %% skips input white space before the % */
                fmt++;
                while (is_space(*ws))
                    ws++;
            }
            if (*ws == 0) {
                input_ended = 1;
                break;
            }
            if (*ws != *fmt)
                break;
            ws++;
            fmt++;
            continue;
        }
        fmt++;
        int width = 0;
        while (is_digit(*fmt))
            width = width * 10 + (*fmt++ - '0');
        if (*fmt == 'd') {
            while (is_space(*ws))
                ws++;
            if (*ws == 0) {
                input_ended = 1;
                break;
            }
            int negative = 0;
            if (*ws == '+' || *ws == '-')
                negative = *ws++ == '-';
            if (!is_digit(*ws))
                break;
            unsigned int value = 0;
            while (is_digit(*ws))
                value = value * 10u + (unsigned int)(*ws++ - '0');
            *va_arg(ap, int *) = negative ? (int)(0u - value) : (int)value;
            count++;
        } else if (*fmt == 'c') {
            if (width == 0)
                width = 1;
            if (*ws == 0) {
                input_ended = 1;
                break;
            }
            unsigned short *dst = va_arg(ap, unsigned short *);
            for (int i = 0; i < width && *ws != 0; i++)
                *dst++ = *ws++;
            count++;
        } else {
            break;
        }
        fmt++;
    }
    va_end(ap);
    return (input_ended && count == 0) ? -1 : count;
}
