using System.Threading.Tasks;
using WelraNo.Abgleich;

namespace WelraNo.App
{
    /// <summary>
    /// Die Sperre durch den Betreiber: gemerkt in den Kontodaten, damit sie auch ohne Internet
    /// gilt, und am Server nachgeprüft.
    /// </summary>
    internal static class Startablauf
    {
        /// <summary>True, wenn der Zugang gemerkt gesperrt ist; liest die Kontodaten abseits der Oberfläche.</summary>
        internal static async Task<bool> ZugangGesperrtAsync(string anlass)
        {
            KontoDaten konto = await Task.Run(() => KontoSpeicher.Laden()).ConfigureAwait(true);
            bool gesperrt = konto != null && konto.Gesperrt;
            if (gesperrt) Protokoll.Ereignis(anlass + ": Zugang durch den Betreiber gesperrt");
            return gesperrt;
        }

        /// <summary>Merkt die Sperre in den Kontodaten (ohne Konto bleibt nichts zu merken).</summary>
        internal static void SperreMerken(bool gesperrt)
        {
            KontoSpeicher.Aktualisieren(k =>
            {
                if (k.Gesperrt == gesperrt) return false;
                k.Gesperrt = gesperrt;
                return true;
            });
        }

        /// <summary>
        /// Fragt den Server: true gesperrt, false frei, null, wenn er es nicht sagen kann (nicht
        /// erreichbar, nicht angemeldet, kein Konto).
        /// </summary>
        internal static bool? SperrePruefen(KontoDaten konto)
        {
            if (konto == null || string.IsNullOrEmpty(konto.Server) || string.IsNullOrEmpty(konto.Token)) return null;
            using (ServerVerbindung verbindung = HauptFenster.Verbindung(konto.Server))
            {
                verbindung.Token = konto.Token;
                try
                {
                    verbindung.KontoZustand().GetAwaiter().GetResult();
                    return false;
                }
                catch (ServerFehler ex)
                {
                    if (ServerVerbindung.IstGesperrt(ex)) return true;
                    Protokoll.Ereignis("Sperre prüfen: " + ex.Code);
                    return null;
                }
            }
        }
    }
}
