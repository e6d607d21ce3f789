/* Stand-in for the CAD host's native string functions that the dashboard interop calls: an
   AString holds a heap copy of UTF-16 text. */
#include <stdlib.h>
#include <string.h>

typedef unsigned short wchar16;
typedef struct { wchar16 *chars; } AString;

AString *AStringCreate(AString *s, const wchar16 *text)
{
    size_t n = 0;
    while (text[n])
        n++;
    s->chars = malloc((n + 1) * sizeof *text);
    memcpy(s->chars, text, (n + 1) * sizeof *text);
    return s;
}

wchar16 *AStringChars(AString *s)
{
    return s->chars;
}
