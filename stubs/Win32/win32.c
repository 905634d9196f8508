/*
 * Stand-in for the Windows user32 entry points that WelraNo.exe calls through DllImport and
 * that Mono does not provide (there is no user32 on Linux). WelraNo.exe.config maps each entry
 * here with <dllmap>; .NET on Windows ignores that file and calls the real user32.
 *
 *   SetWindowDisplayAffinity / GetWindowDisplayAffinity  remember and return the value per window
 *                                                        (nothing can keep a window out of a
 *                                                        screenshot under X11)
 *   GetLastInputInfo    the last input on the X display, from the MIT-SCREEN-SAVER extension
 *                       (libXss, loaded at run time); fails without a display
 *   AllowSetForegroundWindow   nothing to allow under X11: reports success
 *   SendMessageW        reaches no Mono control (their windows are not native): handles nothing
 *                       and returns 0
 *
 * Built with gcc by the program's project file: gcc -shared -fPIC -o libwelrano-win32.so win32.c -ldl -lpthread
 */
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;

typedef struct { DWORD cbSize; DWORD dwTime; } LASTINPUTINFO;

/* --- display affinity: a small table of window -> value --- */

#define PLAETZE 1024
static struct { void *fenster; DWORD wert; } affinitaet[PLAETZE];
static pthread_mutex_t sperre = PTHREAD_MUTEX_INITIALIZER;

BOOL SetWindowDisplayAffinity(void *fenster, DWORD wert)
{
    int frei = -1;
    pthread_mutex_lock(&sperre);
    for (int i = 0; i < PLAETZE; i++) {
        if (affinitaet[i].fenster == fenster) { affinitaet[i].wert = wert; pthread_mutex_unlock(&sperre); return 1; }
        if (frei < 0 && affinitaet[i].fenster == NULL) frei = i;
    }
    /* A full table reuses the first slot; the value of a long-closed window is lost. */
    if (frei < 0) frei = 0;
    affinitaet[frei].fenster = fenster;
    affinitaet[frei].wert = wert;
    pthread_mutex_unlock(&sperre);
    return 1;
}

BOOL GetWindowDisplayAffinity(void *fenster, DWORD *wert)
{
    *wert = 0;
    pthread_mutex_lock(&sperre);
    for (int i = 0; i < PLAETZE; i++)
        if (affinitaet[i].fenster == fenster) { *wert = affinitaet[i].wert; break; }
    pthread_mutex_unlock(&sperre);
    return 1;
}

/* --- last input: XScreenSaverQueryInfo on a display connection of our own --- */

typedef struct { unsigned long window; int state; int kind; unsigned long til_or_since; unsigned long idle; unsigned long eventMask; } XssInfo;

static void *anzeige;
static unsigned long (*wurzel)(void *);
static int (*abfragen)(void *, unsigned long, XssInfo *);
static int geladen;

static int Laden(void)
{
    if (geladen) return anzeige != NULL;
    geladen = 1;
    void *x11 = dlopen("libX11.so.6", RTLD_NOW);
    void *xss = dlopen("libXss.so.1", RTLD_NOW);
    if (x11 == NULL || xss == NULL) return 0;
    void *(*oeffnen)(const char *) = (void *(*)(const char *))dlsym(x11, "XOpenDisplay");
    wurzel = (unsigned long (*)(void *))dlsym(x11, "XDefaultRootWindow");
    abfragen = (int (*)(void *, unsigned long, XssInfo *))dlsym(xss, "XScreenSaverQueryInfo");
    if (oeffnen == NULL || wurzel == NULL || abfragen == NULL) return 0;
    anzeige = oeffnen(NULL);
    return anzeige != NULL;
}

BOOL GetLastInputInfo(LASTINPUTINFO *info)
{
    XssInfo x;
    BOOL ok = 0;
    pthread_mutex_lock(&sperre);
    if (Laden() && abfragen(anzeige, wurzel(anzeige), &x)) {
        /* dwTime is on the clock of Environment.TickCount, which Mono takes from CLOCK_MONOTONIC. */
        struct timespec jetzt;
        clock_gettime(CLOCK_MONOTONIC, &jetzt);
        uint64_t ms = (uint64_t)jetzt.tv_sec * 1000 + (uint64_t)jetzt.tv_nsec / 1000000;
        info->dwTime = (DWORD)(ms - x.idle);
        ok = 1;
    }
    pthread_mutex_unlock(&sperre);
    return ok;
}

BOOL AllowSetForegroundWindow(DWORD prozess)
{
    (void)prozess;
    return 1;
}

intptr_t SendMessageW(void *fenster, int nachricht, intptr_t w, const void *l)
{
    (void)fenster; (void)nachricht; (void)w; (void)l;
    return 0;
}
