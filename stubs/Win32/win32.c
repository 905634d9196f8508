/*
 * Stand-in for the Windows user32, kernel32 and advapi32 entry points that WelraNo.exe and
 * WelraNo-Bruecke.exe call through DllImport and that Mono does not provide (there is no user32 on
 * Linux). WelraNo.exe.config and WelraNo-Bruecke.exe.config map each entry here with <dllmap>;
 * .NET on Windows ignores those files and calls the real libraries.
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
 * The bridge's relay (Mono's named pipe is a Unix socket <temp folder>/CoreFxPipe_<name>, and the
 * pipe handle holds the socket's descriptor):
 *   WaitNamedPipeW      whether that socket exists; else fails with ERROR_FILE_NOT_FOUND (2)
 *   GetNamedPipeServerProcessId   the peer's pid (SO_PEERCRED)
 *   OpenProcess         the pid itself is the handle; fails when the process does not exist
 *   OpenProcessToken    the uid that owns the process, which is what Mono's WindowsIdentity(IntPtr)
 *                       reads as a token on Unix
 *   CloseHandle         nothing is held: reports success
 *   CreateProcessW      refuses, so the caller falls back to Process.Start
 *
 * Built with gcc by the projects' Win32.targets: gcc -shared -fPIC -o libwelrano-win32.so win32.c -ldl -lpthread
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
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

/* --- the bridge's relay --- */

/* The socket path of the pipe \\.\pipe\<name> (UTF-16): in Mono's temp folder. */
static int Leitungspfad(const uint16_t *name, char *pfad, size_t groesse)
{
    static const char vorne[] = "\\\\.\\pipe\\";
    const char *temp = getenv("TMPDIR");
    if (temp == NULL) temp = getenv("TMP");
    if (temp == NULL) temp = getenv("TEMP");
    if (temp == NULL) temp = "/tmp";
    for (size_t i = 0; i < sizeof vorne - 1; i++, name++)
        if (*name != (uint16_t)vorne[i]) return 0;
    size_t n = (size_t)snprintf(pfad, groesse, "%s/CoreFxPipe_", temp);
    if (n + 5 >= groesse) return 0;
    /* UTF-16 to UTF-8. */
    for (; *name && n + 5 < groesse; name++) {
        uint32_t z = *name;
        if (z >= 0xD800 && z < 0xDC00 && name[1] >= 0xDC00 && name[1] < 0xE000)
            z = 0x10000 + ((z - 0xD800) << 10) + (*++name - 0xDC00);
        if (z < 0x80) pfad[n++] = (char)z;
        else if (z < 0x800) { pfad[n++] = (char)(0xC0 | z >> 6); pfad[n++] = (char)(0x80 | (z & 0x3F)); }
        else if (z < 0x10000) { pfad[n++] = (char)(0xE0 | z >> 12); pfad[n++] = (char)(0x80 | (z >> 6 & 0x3F)); pfad[n++] = (char)(0x80 | (z & 0x3F)); }
        else { pfad[n++] = (char)(0xF0 | z >> 18); pfad[n++] = (char)(0x80 | (z >> 12 & 0x3F)); pfad[n++] = (char)(0x80 | (z >> 6 & 0x3F)); pfad[n++] = (char)(0x80 | (z & 0x3F)); }
    }
    pfad[n] = 0;
    return *name == 0;
}

BOOL WaitNamedPipeW(const uint16_t *name, DWORD wartezeit)
{
    (void)wartezeit;
    char pfad[4096];
    struct stat st;
    if (Leitungspfad(name, pfad, sizeof pfad) && stat(pfad, &st) == 0 && S_ISSOCK(st.st_mode)) return 1;
    errno = 2; /* ERROR_FILE_NOT_FOUND; Mono hands errno to Marshal.GetLastWin32Error */
    return 0;
}

BOOL GetNamedPipeServerProcessId(void *pipe, DWORD *prozess)
{
    struct ucred wer;
    socklen_t laenge = sizeof wer;
    if (getsockopt((int)(intptr_t)pipe, SOL_SOCKET, SO_PEERCRED, &wer, &laenge) != 0) return 0;
    *prozess = (DWORD)wer.pid;
    return 1;
}

/* The owner of /proc/<pid>: the process's uid. */
static int Besitzer(DWORD prozess, uid_t *uid)
{
    char pfad[32];
    struct stat st;
    snprintf(pfad, sizeof pfad, "/proc/%u", prozess);
    if (prozess == 0 || stat(pfad, &st) != 0) return 0;
    *uid = st.st_uid;
    return 1;
}

void *OpenProcess(DWORD zugriff, BOOL erben, DWORD prozess)
{
    (void)zugriff; (void)erben;
    uid_t uid;
    return Besitzer(prozess, &uid) ? (void *)(intptr_t)prozess : NULL;
}

BOOL OpenProcessToken(void *prozess, DWORD zugriff, void **token)
{
    (void)zugriff;
    uid_t uid;
    if (!Besitzer((DWORD)(intptr_t)prozess, &uid)) return 0;
    *token = (void *)(intptr_t)uid;
    return 1;
}

BOOL CloseHandle(void *handle)
{
    (void)handle;
    return 1;
}

BOOL CreateProcessW(const uint16_t *anwendung, uint16_t *befehlszeile, void *prozessAttribute, void *threadAttribute,
    BOOL erben, DWORD flags, void *umgebung, const uint16_t *ordner, void *start, void *info)
{
    (void)anwendung; (void)befehlszeile; (void)prozessAttribute; (void)threadAttribute; (void)erben;
    (void)flags; (void)umgebung; (void)ordner; (void)start; (void)info;
    errno = 38; /* ENOSYS */
    return 0;
}
