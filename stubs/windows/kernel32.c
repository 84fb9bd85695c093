/* Sostituto di kernel32.dll per il Totem sotto Mono: SetThreadExecutionState. Con ES_DISPLAY_REQUIRED lo schermo
 * resta acceso sospendendo il salvaschermo del server X; senza, il salvaschermo torna attivo. */
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>

#define ES_CONTINUOUS 0x80000000u
#define ES_DISPLAY_REQUIRED 0x00000002u

unsigned int SetThreadExecutionState(unsigned int stato)
{
    static Display *schermo;
    static unsigned int precedente = ES_CONTINUOUS;
    unsigned int risultato = precedente;

    if (!schermo && !(schermo = XOpenDisplay(NULL)))
        return 0;
    XScreenSaverSuspend(schermo, (stato & ES_DISPLAY_REQUIRED) ? True : False);
    XFlush(schermo);
    precedente = stato;
    return risultato;
}
