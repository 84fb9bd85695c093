/* Sostituto di user32.dll per il Totem sotto Mono: GetLastInputInfo, con il tempo senza tocchi preso dal server X
 * (estensione MIT-SCREEN-SAVER). dwTime è in millisecondi di CLOCK_MONOTONIC_COARSE, lo stesso orologio di
 * Environment.TickCount di Mono: con CLOCK_MONOTONIC, più avanti di qualche millisecondo, dwTime supererebbe TickCount. */
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>
#include <time.h>

typedef struct { unsigned int cbSize; unsigned int dwTime; } LASTINPUTINFO;

int GetLastInputInfo(LASTINPUTINFO *info)
{
    static Display *schermo;
    XScreenSaverInfo *stato;
    struct timespec adesso;
    int riuscito;

    if (!schermo && !(schermo = XOpenDisplay(NULL)))
        return 0;
    if (!(stato = XScreenSaverAllocInfo()))
        return 0;
    riuscito = XScreenSaverQueryInfo(schermo, DefaultRootWindow(schermo), stato);
    clock_gettime(CLOCK_MONOTONIC_COARSE, &adesso);
    if (riuscito)
        info->dwTime = (unsigned int)(adesso.tv_sec * 1000ULL + adesso.tv_nsec / 1000000) - (unsigned int)stato->idle;
    XFree(stato);
    return riuscito;
}
