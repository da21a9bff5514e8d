/*
 * Stand-in for Windows' kernel32 GetUserDefaultLocaleName on non-Windows builds: answers the
 * user's locale from LANG (de_DE.UTF-8 answers de-DE), 0 when LANG names none. Mono marshals the
 * CharSet.Auto buffer as an 8-bit string here, so the name is written as one.
 */
#include <stdlib.h>

int GetUserDefaultLocaleName(char *localeName, int localeNameLength)
{
    const char *lang = getenv("LANG");
    int length = 0;
    if (lang == NULL || localeNameLength <= 0)
    {
        return 0;
    }
    while (lang[length] != '\0' && lang[length] != '.' && lang[length] != '@' && length < localeNameLength - 1)
    {
        localeName[length] = lang[length] == '_' ? '-' : lang[length];
        length++;
    }
    localeName[length] = '\0';
    return length > 0 ? length + 1 : 0;
}
