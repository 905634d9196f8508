/*
 * Connects the app to the synchronisation engine: the constructor builds one AbgleichAblauf from a
 * caller-supplied server connection factory, the account store, the log callbacks and the
 * user-facing texts, and both Ausfuehren overloads hand their work to it. The static members
 * forward two helpers of the engine and turn a finished AbgleichErgebnis into a one-line status
 * bar text, counting merged changes through Beschreibung.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using WelraNo.Abgleich;
using WelraNo.Tresore;

namespace WelraNo.App
{
    /// <summary>Die Anbindung der Abgleichs-Engine an die echte Datei und den echten Server.</summary>
    internal sealed class Abgleich
    {
        private readonly AbgleichAblauf _ablauf;

        public Abgleich(Func<string, ServerVerbindung> verbindung)
        {
            // The instance holds nothing but this engine, so every run through this object uses
            // the same dependencies and message texts fixed here.
            _ablauf = new AbgleichAblauf(
                verbindung,
                KontoSpeicher.Ablage,
                Protokoll.Ereignis,
                Protokoll.Fehler,
                Texte());
        }

        // Die Meldungen an den Nutzer stehen in der App-Schicht.
        private static AbgleichTexte Texte()
        {
            return new AbgleichTexte
            {
                ServeradresseUnbrauchbar = "Die gespeicherte Serveradresse ist nicht brauchbar. Melde dich unter Extras → Konto und Abgleich neu an.",
                ServerdateiUnlesbar = "Die Datei auf dem Server ließ sich nicht lesen. Ältere Fassungen findest du unter Extras → Konto und Abgleich.",
            };
        }

        /// <summary>Fuehrt einen Abgleich durch.</summary>
        /// <param name="pfad">Dateipfad des Tresors.</param>
        /// <param name="offen">Der offene Tresor, oder <c>null</c> wenn er gesperrt ist.</param>
        /// <param name="schluessel">Schluessel des Tresors.</param>
        /// <param name="lokalSpeichern">Schreibt den Stand lokal weg.</param>
        public System.Threading.Tasks.Task<AbgleichErgebnis> Ausfuehren(string pfad, Tresor offen, byte[] schluessel, Func<System.Threading.Tasks.Task<bool>> lokalSpeichern)
        {
            // The returned task comes straight from the engine; this class adds no error handling
            // or state of its own.
            return _ablauf.Ausfuehren(pfad, offen, schluessel, lokalSpeichern);
        }

        /// <summary>Fuehrt einen Abgleich ueber die angegebene Anbindung durch.</summary>
        public System.Threading.Tasks.Task<AbgleichErgebnis> Ausfuehren(AbgleichAnbindung a)
        {
            return _ablauf.Ausfuehren(a);
        }

        // ----- Auf die Kernklasse durchgereicht -----------------------------------------------

        internal static bool Abgemeldet(KontoDaten konto, string pfad)
        {
            return AbgleichAblauf.Abgemeldet(konto, pfad);
        }

        internal static ZusammenfuehrungsErgebnis Summe(ZusammenfuehrungsErgebnis a, ZusammenfuehrungsErgebnis b)
        {
            return AbgleichAblauf.Summe(a, b);
        }

        /// <summary>Kurztext fuer die Statusleiste.</summary>
        internal static string StatusText(AbgleichErgebnis e)
        {
            // Each case either sets text and breaks so the pending-key-change hint can be appended
            // below, or returns its final text directly.
            string text;
            // Gesperrt and unknown states return early, so the hint about a pending password change is
            // never added to them.
            switch (e.Zustand)
            {
                case AbgleichZustand.Aktuell:
                case AbgleichZustand.Hochgeladen:
                    // The clock time is taken when the text is built, not when the synchronisation
                    // finished, so a delayed call shows a later time.
                    text = "Abgeglichen um " + DateTime.Now.ToString("HH:mm") + ".";
                    break;
                case AbgleichZustand.Zusammengefuehrt:
                    text = "Abgeglichen: " + Beschreibung(e.Zusammenfuehrung) + " vom Server übernommen.";
                    break;
                case AbgleichZustand.Offline:
                    text = "Abgleich ausstehend: Der Server ist gerade nicht erreichbar. Deine Daten sind lokal gespeichert.";
                    break;
                case AbgleichZustand.Abgemeldet:
                    // The password-changed-elsewhere text is the shared constant below, so other
                    // code can show exactly the same message.
                    text = e.HauptpasswortAnderswo ? HauptpasswortAnderswoText : "Abgleich angehalten: Bitte unter Extras → Konto und Abgleich neu anmelden.";
                    break;
                case AbgleichZustand.NeuesHauptpasswort:
                    text = e.EigenerWechsel
                        ? "Der Stand auf dem Server ist noch mit deinem bisherigen Hauptpasswort verschlüsselt."
                        : "Auf einem anderen Gerät wurde das Hauptpasswort geändert.";
                    break;
                case AbgleichZustand.Fehler:
                    text = "Abgleich fehlgeschlagen: " + e.Text;
                    break;
                case AbgleichZustand.Gesperrt:
                    return "Dein Zugang zum Server ist gesperrt. Wende dich an den Betreiber.";
                default:
                    return string.Empty;
            }
            // The hint is appended to every state that breaks out of the switch, including Offline
            // and Fehler, not only to successful runs.
            if (e.SchluesselwechselOffen)
            {
                text += " Dein neues Hauptpasswort ist auf dem Server noch nicht eingetragen: bitte unter Extras → Konto und Abgleich bestätigen.";
            }
            return text;
        }

        /// <summary>
        /// Builds the middle part of the merge message. Example: Neu 1, Aktualisiert 3, Geloescht 2
        /// gives "1 neuer Eintrag, 3 Änderungen, 2 gelöscht", and StatusText then wraps it in
        /// "Abgeglichen: … vom Server übernommen.".
        /// </summary>
        private static string Beschreibung(ZusammenfuehrungsErgebnis z)
        {
            var teile = new List<string>();
            // A null result and a result with all counts at zero both fall back to the word
            // "Stand".
            if (z == null) { return "Stand"; }
            if (z.Neu > 0) { teile.Add(z.Neu == 1 ? "1 neuer Eintrag" : z.Neu + " neue Einträge"); }
            if (z.Aktualisiert > 0) { teile.Add(z.Aktualisiert == 1 ? "1 Änderung" : z.Aktualisiert + " Änderungen"); }
            // Only counts above zero are listed; for moved and deleted entries the same wording
            // serves singular and plural.
            if (z.Verschoben > 0) { teile.Add(z.Verschoben + " verschoben"); }
            if (z.Geloescht > 0) { teile.Add(z.Geloescht + " gelöscht"); }
            return teile.Count == 0 ? "Stand" : string.Join(", ", teile);
        }

        internal const string HauptpasswortAnderswoText =
            "Auf einem anderen Gerät wurde das Hauptpasswort geändert. Melde dich unter Extras → Konto und Abgleich … neu an.";
    }
}
