// Stand-in for the phone app that approves an unlock ("Freigabe per Handy"); no phone app is in this
// repository. It logs in to the server as the account holder with the project's own core classes,
// lists the open approval requests, checks each pairing's MAC against the vault's composite key z,
// shows the comparison code and answers with the sealed packet that FreigabeKrypto.Oeffnen reads,
// or refuses with --ablehnen.
using System;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using Sodium;
using WelraNo.Abgleich;
using WelraNo.Freigabe;
using WelraNo.Kdbx;
using WelraNo.Sicherheit;

namespace Handy
{
    internal static class Programm
    {
        private const string Hilfe =
            "Aufruf: mono Handy.exe --server URL --email E --hauptpasswort M [--code TOTP] [--ablehnen] [--warten SEKUNDEN]";

        private static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            string server = null, email = null, passwort = null, code = null;
            bool ablehnen = false;
            int warten = 60;
            for (int i = 0; i < args.Length; i++)
            {
                string wert = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--server": server = wert; i++; break;
                    case "--email": email = wert; i++; break;
                    case "--hauptpasswort": passwort = wert; i++; break;
                    case "--code": code = wert; i++; break;
                    case "--warten": int.TryParse(wert, NumberStyles.None, CultureInfo.InvariantCulture, out warten); i++; break;
                    case "--ablehnen": ablehnen = true; break;
                    default: Console.Error.WriteLine(Hilfe); return 2;
                }
            }
            if (server == null || email == null || passwort == null)
            {
                Console.Error.WriteLine(Hilfe);
                return 2;
            }
            try
            {
                return Ausfuehren(server, email, passwort, code, ablehnen, warten).GetAwaiter().GetResult();
            }
            catch (ServerFehler f)
            {
                Console.Error.WriteLine("Server: " + f.Status + " " + f.Code + ": " + f.Message);
                return 1;
            }
        }

        private static async Task<int> Ausfuehren(string server, string email, string passwort, string code, bool ablehnen, int warten)
        {
            byte[] z;
            byte[] schluessel;
            using (var verbindung = new ServerVerbindung(server))
            {
                // The login key comes from the master password exactly as on the PC: salt and costs from vorab.
                VorabAntwort vorab = await verbindung.Vorab(email).ConfigureAwait(false);
                using (GeschuetzterWert wert = GeschuetzterWert.AusText(passwort))
                {
                    schluessel = Anmeldeschluessel.Ableiten(wert, vorab.Salz, vorab.Iterationen, vorab.Speicher);
                    z = ZusammengesetzterSchluessel.AusHauptpasswort(wert);
                }
                await verbindung.Anmelden(email, schluessel, "Handy", code).ConfigureAwait(false);
                Array.Clear(schluessel, 0, schluessel.Length);
                Console.WriteLine("Angemeldet als " + email + ".");
                try
                {
                    var freigabe = new FreigabeVerbindung(verbindung);
                    DateTime ende = DateTime.UtcNow.AddSeconds(warten);
                    while (true)
                    {
                        var offen = await freigabe.Offene().ConfigureAwait(false);
                        if (offen.Count > 0)
                        {
                            int ergebnis = 0;
                            foreach (OffeneFreigabe f in offen)
                                ergebnis = Math.Max(ergebnis, await Beantworten(freigabe, f, z, email, ablehnen).ConfigureAwait(false));
                            return ergebnis;
                        }
                        if (DateTime.UtcNow >= ende)
                        {
                            Console.WriteLine("Keine offene Anfrage.");
                            return 3;
                        }
                        await Task.Delay(1000).ConfigureAwait(false);
                    }
                }
                finally
                {
                    Array.Clear(z, 0, z.Length);
                    try { await verbindung.Abmelden().ConfigureAwait(false); }
                    catch (ServerFehler) { }
                }
            }
        }

        private static async Task<int> Beantworten(FreigabeVerbindung freigabe, OffeneFreigabe f, byte[] z, string email, bool ablehnen)
        {
            string abgleich = FreigabeKrypto.CodeAnzeige(FreigabeKrypto.Abgleichcode(f.Nonce, f.Oeffentlich));
            Console.WriteLine("Anfrage " + f.Anfrage + " von „" + f.PcName + "“ (gültig bis " +
                f.GueltigBisUtc.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " UTC), Code: " + abgleich);
            // The PC's key must be bound to this vault's z and this e-mail; a pairing made with another
            // master password (or not by the owner) gets no answer.
            if (!KdfParameter.Gleich(FreigabeKrypto.Mac(z, f.Salz, f.Oeffentlich, email), f.Mac))
            {
                Console.WriteLine("Die Kopplung dieses PCs passt nicht zu diesem Hauptpasswort: abgelehnt.");
                await freigabe.Ablehnen(f.Anfrage).ConfigureAwait(false);
                return 4;
            }
            if (ablehnen)
            {
                await freigabe.Ablehnen(f.Anfrage).ConfigureAwait(false);
                Console.WriteLine("Abgelehnt.");
                return 0;
            }
            // z ‖ nonce ‖ Unix seconds (8 bytes, big-endian), sealed to the PC's public key.
            byte[] klar = new byte[72];
            Buffer.BlockCopy(z, 0, klar, 0, 32);
            Buffer.BlockCopy(f.Nonce, 0, klar, 32, 32);
            long sekunden = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            for (int i = 0; i < 8; i++)
                klar[71 - i] = (byte)(sekunden >> (8 * i));
            byte[] paket = SealedPublicKeyBox.Create(klar, f.Oeffentlich);
            Array.Clear(klar, 0, klar.Length);
            await freigabe.Antworten(f.Anfrage, paket).ConfigureAwait(false);
            Console.WriteLine("Freigegeben.");
            return 0;
        }
    }
}
