/*
 * Stand-in for two Windows entry points that Mono does not have: SHChangeNotify (shell32.dll) and
 * SendMessageW (user32.dll). Neither has any effect here; each returns what Windows returns on
 * success. Compiled once as libshell32.so and once as libuser32.so, which Mono loads for
 * "shell32.dll" and "user32.dll" from LD_LIBRARY_PATH.
 */
#include <stdint.h>

void SHChangeNotify(int32_t event_id, uint32_t flags, const void *item1, const void *item2)
{
    (void)event_id;
    (void)flags;
    (void)item1;
    (void)item2;
}

/* EM_SETCUEBANNER answers TRUE when the hint is set. */
intptr_t SendMessageW(void *window, uint32_t message, uintptr_t wparam, const void *lparam)
{
    (void)window;
    (void)message;
    (void)wparam;
    (void)lparam;
    return 1;
}
