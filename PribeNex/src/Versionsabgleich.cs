using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace PribeNex
{
    /// <summary>
    /// Fragt beim ersten Anzeigen eines Fensters im Hintergrund nach einer neueren Version. Die
    /// Adresse liefert JSON der Form <c>{"version": "1.2.3", "produktseite": "https://…"}</c>.
    /// </summary>
    public static class Versionsabgleich
    {
        public sealed class NeueVersion
        {
            public Version Version { get; set; }
            public string Produktseite { get; set; }
        }

        /// <summary>
        /// Ruft <paramref name="neu"/> auf dem Faden des Fensters, wenn die veröffentlichte Version
        /// neuer als <paramref name="version"/> ist. Ohne Verbindung oder bei unlesbarer Antwort
        /// geschieht nichts.
        /// </summary>
        public static void BeimAnzeigen(Form form, string produkt, Version version, string url, Action<NeueVersion> neu)
        {
            form.Shown += async (s, e) =>
            {
                NeueVersion gefunden = await Frage(produkt, version, url);
                if (gefunden != null && !form.IsDisposed) neu(gefunden);
            };
        }

        private static async Task<NeueVersion> Frage(string produkt, Version version, string url)
        {
            try
            {
                using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    client.DefaultRequestHeaders.UserAgent.TryParseAdd(produkt + "/" + version);
                    JObject antwort = JObject.Parse(await client.GetStringAsync(url).ConfigureAwait(false));
                    Version veroeffentlicht;
                    if (!Version.TryParse((string)antwort["version"], out veroeffentlicht) || veroeffentlicht <= version)
                        return null;
                    return new NeueVersion { Version = veroeffentlicht, Produktseite = (string)antwort["produktseite"] };
                }
            }
            catch (Exception)
            {
                // Offline, a server error or an unreadable answer all mean: no notice.
                return null;
            }
        }
    }
}
