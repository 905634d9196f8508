/*
 * Reads one framed JSON request from the browser, stamps it with the origin taken from the command
 * line and passes it over a per-account named pipe to the program, whose framed reply is copied
 * back unchanged. When no connection succeeds, it checks whether the pipe exists at all, decides
 * by request kind and origin whether a start is allowed, starts the program through the
 * replaceable Starter delegate and polls for the pipe until StartWartezeit runs out. Before
 * sending, it checks that the pipe's server process runs under the current account. Failures after
 * a request was read are answered with a framed object carrying ok false and a reason.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using WelraNo.Browser;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelraNo.Bruecke
{
    // Leitet eine einzige Anfrage des Browsers an das Programm weiter - und startet es
    // bei Bedarf vorher. Die Antwort geht zurück an den Browser, dann endet die Brücke.
    internal static class Weiterleitung
    {
        /// <summary>
        /// Connect timeout in milliseconds, used for each connection attempt.
        /// </summary>
        internal const int Wartezeit = 1500;
        internal const string InfobereichSchalter = "--infobereich";

        // ERROR_FILE_NOT_FOUND: die Pipe gibt es nicht.
        private const int FehlerDateiFehlt = 2;

        /// <summary>
        /// Every Windows account gets its own pipe name, because it ends in the account's id (the
        /// user's SID; where the platform has none, the account name).
        /// </summary>
        internal static string PipeName()
        {
            return BrowserVerbindung.PipePraefix + Kontokennung.Aktuell();
        }

        // Chrome übergibt die Herkunft der Erweiterung als erstes Argument, Firefox die
        // Kennung der Erweiterung als zweites.
        internal static string Herkunft(string[] args)
        {
            if (args.Length >= 1 && args[0].StartsWith("chrome-extension://", StringComparison.Ordinal))
            {
                return args[0];
            }
            if (args.Length >= 2)
            {
                return args[1];
            }
            return String.Empty;
        }

        internal static void Ausfuehren(Stream ein, Stream aus, string herkunft, string pipeName, string ordner)
        {
            // A null frame ends the bridge without writing any reply.
            var rahmen = Nachrichtenrahmen.Lesen(ein, Nachrichtenrahmen.AnfrageHoechstLaenge);
            if (rahmen == null) { return; }

            JObject anfrage;
            try
            {
                anfrage = JObject.Parse(Encoding.UTF8.GetString(rahmen));
            }
            catch (JsonReaderException)
            {
                Antworten(aus, Fehler("unbekannt"));
                return;
            }
            finally
            {
                // Auch bei einem Abbruch: der Inhalt soll nicht im Puffer liegen bleiben.
                System.Array.Clear(rahmen, 0, rahmen.Length);
            }

            // A missing or non-string "art" is answered like unparsable JSON, with the reason
            // unbekannt.
            var art = anfrage["art"]?.Type == JTokenType.String ? (string)anfrage["art"] : null;
            if (art == null)
            {
                Antworten(aus, Fehler("unbekannt"));
                return;
            }

            // Overwrites any "herkunft" the browser message carried, so the program sees only the
            // origin the bridge got from its own arguments.
            anfrage["herkunft"] = herkunft;

            var leitung = Verbinden(pipeName);
            if (leitung == null)
            {
                // Gibt es die Pipe, läuft das Programm schon; ein zweites wird nicht gestartet.
                if (PipeVorhanden(pipeName))
                {
                    Antworten(aus, Fehler("stoerung"));
                    return;
                }

                if (!DarfStarten(anfrage, art, herkunft))
                {
                    Antworten(aus, Fehler("nicht_gestartet"));
                    return;
                }

                // For "oeffnen" the program is started without arguments; every other kind passes
                // InfobereichSchalter.
                if (!Starter(ordner, art == "oeffnen" ? null : InfobereichSchalter))
                {
                    Antworten(aus, Fehler("nicht_gestartet"));
                    return;
                }

                // A second connect is tried only if the pipe appeared within StartWartezeit; that
                // connect again waits up to Wartezeit.
                if (AufPipeWarten(pipeName))
                {
                    leitung = Verbinden(pipeName);
                }

                if (leitung == null)
                {
                    // `oeffnen` gilt als erledigt, sobald das Programm gestartet ist.
                    if (art == "oeffnen")
                    {
                        Antworten(aus, new JObject { ["ok"] = true, ["entsperrt"] = false, ["gestartet"] = true });
                        return;
                    }
                    Antworten(aus, Fehler("nicht_gestartet"));
                    return;
                }
            }

            // The using disposes the pipe on every return below, including the error replies.
            using (leitung)
            {
                // Das Programm hinter der Pipe muss demselben Windows-Benutzer gehören.
                if (!ServerGehoertDemselbenBenutzer(leitung))
                {
                    Antworten(aus, Fehler("nicht_gestartet"));
                    return;
                }

                // Erlaubt dem Programm, sein Fenster nach vorne zu holen.
                if ((art == "oeffnen" || art == "entsperren") &&
                    GetNamedPipeServerProcessId(leitung.SafePipeHandle.DangerousGetHandle(), out var serverPid))
                {
                    // Runs only when the server's process id could be read; otherwise the request
                    // is still sent.
                    AllowSetForegroundWindow(serverPid);
                }

                // Serialized after herkunft was set; the byte copy is cleared after writing even
                // when writing throws.
                var ausgang = Encoding.UTF8.GetBytes(anfrage.ToString(Formatting.None));
                try
                {
                    Nachrichtenrahmen.Schreiben(leitung, ausgang);
                }
                finally
                {
                    Array.Clear(ausgang, 0, ausgang.Length);
                }

                // The reply is forwarded as raw bytes without parsing; a null read is reported as
                // nicht_gestartet.
                var antwort = Nachrichtenrahmen.Lesen(leitung, Nachrichtenrahmen.AntwortHoechstLaenge);
                if (antwort == null)
                {
                    Antworten(aus, Fehler("nicht_gestartet"));
                    return;
                }
                try
                {
                    Nachrichtenrahmen.Schreiben(aus, antwort);
                }
                finally
                {
                    Array.Clear(antwort, 0, antwort.Length);
                }
            }
        }

        private static NamedPipeClientStream Verbinden(string pipeName)
        {
            // Identification lets the server query the client's identity but not impersonate it.
            var leitung = new NamedPipeClientStream(".", pipeName,
                PipeDirection.InOut, PipeOptions.None, TokenImpersonationLevel.Identification);
            try
            {
                leitung.Connect(Wartezeit);
                return leitung;
            }
            catch (Exception ausnahme) when (ausnahme is TimeoutException || ausnahme is IOException)
            {
                // A timeout or I/O failure disposes the stream and yields null, which Ausfuehren
                // treats as no connection.
                leitung.Dispose();
                return null;
            }
        }

        // Gestartet wird nur für eine erlaubte Herkunft: bei `oeffnen` und `entsperren` immer,
        // bei `zustand` nur, wenn die Anfrage `starten` ausdrücklich auf true setzt.
        internal static bool DarfStarten(JObject anfrage, string art, string herkunft)
        {
            if (!BrowserVerbindung.IstErlaubteHerkunft(herkunft))
            {
                return false;
            }
            // Any kind other than the three named cases returns false, even for an allowed origin.
            switch (art)
            {
                case "oeffnen":
                case "entsperren":
                    return true;
                case "zustand":
                    var starten = anfrage["starten"];
                    // "starten" must be a JSON boolean true; a string "true" or the number 1 does
                    // not count.
                    return starten != null && starten.Type == JTokenType.Boolean && (bool)starten;
                default:
                    return false;
            }
        }

        private static bool AufPipeWarten(string pipeName)
        {
            // Checks first and sleeps afterwards, so with 8 s and 200 ms steps the pipe is probed
            // roughly 40 times, each probe waiting at most 1 ms.
            var stopp = Stopwatch.StartNew();
            while (true)
            {
                if (PipeVorhanden(pipeName))
                {
                    return true;
                }
                if (stopp.Elapsed >= StartWartezeit)
                {
                    return false;
                }
                System.Threading.Thread.Sleep(StartAbstand);
            }
        }

        // Jeder Fehler außer "Datei fehlt" heißt, dass die Pipe existiert.
        internal static bool PipeVorhanden(string pipeName)
        {
            if (WaitNamedPipe(@"\\.\pipe\" + pipeName, 1))
            {
                return true;
            }
            // WaitNamedPipe also fails when no instance becomes free in time; only
            // ERROR_FILE_NOT_FOUND means there is no pipe by that name.
            return Marshal.GetLastWin32Error() != FehlerDateiFehlt;
        }

        private static JObject Fehler(string grund)
        {
            return new JObject { ["ok"] = false, ["fehler"] = grund };
        }

        private static void Antworten(Stream aus, JObject antwort)
        {
            // Replies to the browser use the same framing as messages on the pipe.
            Nachrichtenrahmen.Schreiben(aus, Encoding.UTF8.GetBytes(antwort.ToString(Formatting.None)));
        }

        // Das Arbeitsverzeichnis ist der Ordner des Programms, nicht das zufällig aktuelle.
        private static bool ProgrammStarten(string ordner, string argumente)
        {
            var exe = Path.Combine(ordner, "WelraNo.exe");
            // Without WelraNo.exe in the folder no start is attempted at all.
            if (!File.Exists(exe))
            {
                return false;
            }
            // Zuerst außerhalb des Jobs des Browsers starten, damit das Programm nicht
            // mit der Brücke beendet wird.
            if (StartenAusserhalbDesJobs(exe, ordner, argumente))
            {
                return true;
            }
            // Fallback when the breakaway start fails; shell execute with the program folder as
            // working directory.
            try
            {
                var startInfo = new ProcessStartInfo(exe)
                {
                    UseShellExecute = true,
                    WorkingDirectory = ordner
                };
                startInfo.Arguments = argumente ?? String.Empty;
                // With shell execute Process.Start may return null; using accepts null, and the
                // start counts as successful either way.
                using (Process.Start(startInfo))
                {
                    return true;
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return false;
            }
        }

        // CreateProcess mit CREATE_BREAKAWAY_FROM_JOB, das ProcessStartInfo nicht anbietet.
        private static bool StartenAusserhalbDesJobs(string exe, string ordner, string argumente)
        {
            var start = new StartInfo { cb = Marshal.SizeOf(typeof(StartInfo)) };
            // The exe path is quoted so a folder with spaces stays one token; arguments follow
            // after a space only when present.
            var befehlszeile = "\"" + exe + "\"" + (String.IsNullOrEmpty(argumente) ? String.Empty : " " + argumente);
            // The command line goes in as a StringBuilder because CreateProcessW may write into
            // that buffer. Handles are not inherited, the environment is the bridge's own and the
            // working directory is the program folder.
            if (!CreateProcess(exe, new StringBuilder(befehlszeile), IntPtr.Zero, IntPtr.Zero, false,
                CreateBreakawayFromJob, IntPtr.Zero, ordner, ref start, out var info))
            {
                return false;
            }
            // Both handles are closed at once; the started process keeps running and the bridge
            // does not wait for it.
            CloseHandle(info.hThread);
            CloseHandle(info.hProcess);
            return true;
        }

        // Prüft, ob der Prozess hinter der Pipe unter demselben Windows-Konto läuft.
        internal static bool ServerGehoertDemselbenBenutzer(NamedPipeClientStream pipe)
        {
            // Both handles start as zero so the finally block closes only those actually opened.
            var prozess = IntPtr.Zero;
            var token = IntPtr.Zero;
            try
            {
                if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var serverPid))
                {
                    return false;
                }
                // Limited query access is enough to open the process token with TokenQuery.
                prozess = OpenProcess(ProcessQueryLimitedInformation, false, serverPid);
                if (prozess == IntPtr.Zero)
                {
                    return false;
                }
                if (!OpenProcessToken(prozess, TokenQuery, out token))
                {
                    return false;
                }
                using (var identitaet = new WindowsIdentity(token))
                {
                    // The comparison uses the account ids, so two sessions of the same user
                    // match.
                    return Kontokennung.Von(identitaet) is string kennung && kennung == Kontokennung.Aktuell();
                }
            }
            catch (Exception ausnahme) when (
                ausnahme is System.ComponentModel.Win32Exception ||
                ausnahme is ArgumentException ||
                ausnahme is UnauthorizedAccessException)
            {
                // Any of these exceptions counts as a different owner, so the request is not sent.
                return false;
            }
            finally
            {
                if (token != IntPtr.Zero)
                {
                    CloseHandle(token);
                }
                if (prozess != IntPtr.Zero)
                {
                    CloseHandle(prozess);
                }
            }
        }

        /// <summary>
        /// Win32 flag values passed to CreateProcess, OpenProcess and OpenProcessToken.
        /// </summary>
        private const uint CreateBreakawayFromJob = 0x01000000;
        private const uint ProcessQueryLimitedInformation = 0x1000;
        private const uint TokenQuery = 8;

        /// <summary>
        /// Mirrors STARTUPINFOW field by field; cb is set to its marshalled size and every other
        /// field stays zero or null, so the defaults apply.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartInfo
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars;
            public int dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        /// <summary>
        /// Receives the process and thread handles and ids that CreateProcess fills in.
        /// </summary>
        private struct ProzessInfo
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        /// <summary>
        /// The second parameter is the wait in milliseconds; SetLastError lets PipeVorhanden read
        /// the error code afterwards.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool WaitNamedPipe(string name, uint wartezeit);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CreateProcess(string anwendung, StringBuilder befehlszeile, IntPtr prozessAttribute,
            IntPtr threadAttribute, bool erben, uint flags, IntPtr umgebung, string ordner,
            ref StartInfo start, out ProzessInfo info);

        [DllImport("user32.dll")]
        static extern bool AllowSetForegroundWindow(uint prozessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint prozessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint zugriff, bool erben, uint prozessId);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr prozess, uint zugriff, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);

        // Wie lange nach dem Start auf die Pipe des Programms gewartet wird, und in welchem Abstand.
        internal static TimeSpan StartWartezeit = TimeSpan.FromSeconds(8);
        /// <summary>
        /// Both values are plain static fields, so they can be changed before Ausfuehren runs.
        /// </summary>
        internal static TimeSpan StartAbstand = TimeSpan.FromMilliseconds(200);

        /// <summary>
        /// A field rather than a direct call, so the start step can be replaced; Ausfuehren calls
        /// it with the folder and either null or InfobereichSchalter.
        /// </summary>
        internal static Func<string, string, bool> Starter = ProgrammStarten;
    }
}
