/* Stand-in for shell32.dll off Windows: CommandLineToArgvW, which splits a UTF-16 command line
   by the documented Windows rules. The pointers and the strings share one block, so LocalFree
   (stubs/kernel32.c) releases it all. */
#include <stdint.h>
#include <stdlib.h>

typedef uint16_t wchar16;

static int IsBlank(wchar16 ch)
{
    return ch == ' ' || ch == '\t';
}

wchar16 **CommandLineToArgvW(const wchar16 *line, int *count)
{
    size_t length = 0;
    while (line[length] != 0)
    {
        length++;
    }

    /* An argument takes at least one character and its separator, so length + 1 slots suffice,
       and the strings never outgrow the line plus one terminator each. */
    size_t slots = length + 1;
    wchar16 **argv = malloc(slots * sizeof(wchar16 *) + (length + slots) * sizeof(wchar16));
    if (argv == NULL)
    {
        return NULL;
    }

    wchar16 *out = (wchar16 *)(argv + slots);
    const wchar16 *p = line;
    int n = 0;

    /* The program name knows no backslash escapes: it ends at the next quote when it starts with
       one, else at the first space or tab. */
    argv[n++] = out;
    if (*p == '"')
    {
        for (p++; *p != 0 && *p != '"'; )
        {
            *out++ = *p++;
        }

        if (*p != 0)
        {
            p++;
        }
    }
    else
    {
        while (*p != 0 && !IsBlank(*p))
        {
            *out++ = *p++;
        }
    }

    *out++ = 0;

    for (;;)
    {
        while (IsBlank(*p))
        {
            p++;
        }

        if (*p == 0)
        {
            break;
        }

        argv[n++] = out;
        int quoted = 0;
        while (*p != 0 && (quoted || !IsBlank(*p)))
        {
            if (*p == '\\')
            {
                size_t backslashes = 0;
                while (*p == '\\')
                {
                    backslashes++;
                    p++;
                }

                /* Before a quote, 2n backslashes give n and leave the quote to open or close a
                   quoted part; 2n+1 give n and a literal quote. Elsewhere they stay as they are. */
                size_t kept = *p == '"' ? backslashes / 2 : backslashes;
                while (kept-- > 0)
                {
                    *out++ = '\\';
                }

                if (*p == '"' && backslashes % 2 == 1)
                {
                    *out++ = *p++;
                }
            }
            else if (*p == '"')
            {
                quoted = !quoted;
                p++;
            }
            else
            {
                *out++ = *p++;
            }
        }

        *out++ = 0;
    }

    *count = n;
    return argv;
}
