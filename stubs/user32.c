/*
 * Stand-in for the Windows user32.dll, built as libuser32.so for Mono. It holds only the entry
 * points that DesktopNest imports. No other process's window can be reached here, so a hotkey is
 * recorded but never grabbed, and a posted message is accepted but delivered nowhere.
 */
#include <stdint.h>

typedef uint16_t WCHAR;

int RegisterHotKey(void *window, int id, unsigned int modifiers, unsigned int virtualKey)
{
    (void)window; (void)id; (void)modifiers; (void)virtualKey;
    return 1;
}

int UnregisterHotKey(void *window, int id)
{
    (void)window; (void)id;
    return 1;
}

/* The same name gives the same id in every process, within the range 0xC000 to 0xFFFF that
   Windows keeps for registered messages. */
unsigned int RegisterWindowMessageW(const WCHAR *name)
{
    uint32_t hash = 2166136261u;
    if (name == 0 || name[0] == 0)
    {
        return 0;
    }
    for (; *name != 0; name++)
    {
        hash = (hash ^ *name) * 16777619u;
    }
    return 0xC000u + hash % 0x4000u;
}

int PostMessageW(void *window, unsigned int message, intptr_t wParam, intptr_t lParam)
{
    (void)window; (void)message; (void)wParam; (void)lParam;
    return 1;
}
