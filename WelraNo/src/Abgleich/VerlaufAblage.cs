/*
 * Keeps the device's login history as one UTF-8 JSON array behind two raw read and write methods
 * supplied by subclasses. Every public operation takes the same lock, reads the whole array,
 * changes it in memory and writes it back, so calls on one instance do not interleave. New rows
 * start as not uploaded. Ausstehend hands them out oldest first for sending, and
 * AlsHochgeladenMarkieren then flags them by Kennung. The age and count limits of
 * Anmeldeverlauf.Kuerzen are applied on every append and on explicit pruning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace WelraNo.Abgleich
{
    /// <summary>
    /// Der Anmeldeverlauf am Gerät.
    /// </summary>
    public interface IVerlaufAblage
    {
        /// <summary>Neueste zuerst.</summary>
        IReadOnlyList<AnmeldeEreignis> Alle();
        void Hinzufuegen(AnmeldeEreignis e);
        /// <summary>Ereignisse, die noch nicht an den Server gemeldet sind,
        /// älteste zuerst.</summary>
        IReadOnlyList<AnmeldeEreignis> Ausstehend();
        /// <summary>Nach ausgeführtem Block; der Rest steht weiter an.</summary>
        void AlsHochgeladenMarkieren(IEnumerable<string> kennungen);
        void Kuerzen(DateTime jetztUtc);
    }

    /// <summary>
    /// Gemeinsamer Kern der Ablage.
    /// </summary>
    public abstract class VerlaufAblageBasis : IVerlaufAblage
    {
        private readonly object _sperre = new object();
        private readonly Func<DateTime> _uhr;

        protected VerlaufAblageBasis(Func<DateTime> uhr = null)
        {
            // Without a clock argument, the current UTC time is used; the clock only sets the
            // pruning reference in Hinzufuegen.
            _uhr = uhr ?? (() => DateTime.UtcNow);
        }

        /// <summary>Null oder leer, wenn noch nichts gespeichert ist.</summary>
        protected abstract byte[] RohLesen();
        protected abstract void RohSchreiben(byte[] daten);

        /// <summary>
        /// Empty, unreadable or malformed data yields an empty list instead of an exception, except
        /// for out-of-memory. The raw bytes are zeroed afterwards in every case.
        /// </summary>
        private List<Zeile> Lesen()
        {
            byte[] daten = null;
            try
            {
                daten = RohLesen();
                if (daten == null || daten.Length == 0) return new List<Zeile>();
                return JsonConvert.DeserializeObject<List<Zeile>>(
                    Encoding.UTF8.GetString(daten)) ?? new List<Zeile>();
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                return new List<Zeile>();
            }
            finally
            {
                if (daten != null) Array.Clear(daten, 0, daten.Length);
            }
        }

        private void Schreiben(List<Zeile> zeilen)
        {
            RohSchreiben(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(zeilen)));
        }

        /// <summary>
        /// Every stored row is reported as device-born, and the time is marked UTC without
        /// conversion. An unknown type word becomes Hauptpasswort because the lookup result is
        /// ignored.
        /// </summary>
        private static AnmeldeEreignis Ereignis(Zeile z)
        {
            AnmeldeArt art;
            Anmeldeverlauf.ArtAusText(z.Art, out art);
            return new AnmeldeEreignis
            {
                Kennung = z.Kennung,
                ZeitpunktUtc = DateTime.SpecifyKind(z.Zeit, DateTimeKind.Utc),
                Art = art,
                Erfolg = z.Erfolg,
                Grund = z.Grund,
                Geraetename = z.Geraet,
                AmGeraet = true
            };
        }

        public IReadOnlyList<AnmeldeEreignis> Alle()
        {
            lock (_sperre)
            {
                // Sorting ascending and then reversing gives newest first, and rows with equal
                // times come out in reverse stored order.
                return Lesen().OrderBy(z => z.Zeit).Reverse().Select(Ereignis).ToList();
            }
        }

        public void Hinzufuegen(AnmeldeEreignis e)
        {
            if (e == null) throw new ArgumentNullException("e");
            lock (_sperre)
            {
                var zeilen = Lesen();
                zeilen.Add(new Zeile
                {
                    Kennung = e.Kennung,
                    Zeit = e.ZeitpunktUtc,
                    Art = Anmeldeverlauf.ArtText(e.Art),
                    Erfolg = e.Erfolg,
                    // Ein Grund nur bei einem Fehlschlag.
                    Grund = e.Erfolg ? null : Anmeldeverlauf.GrundBereinigen(e.Grund),
                    Geraet = e.Geraetename
                });
                // Pruning uses the injected clock rather than the event time, so an event already
                // older than 90 days is dropped immediately.
                Schreiben(Anmeldeverlauf.Kuerzen(zeilen, z => z.Zeit, _uhr(),
                    Anmeldeverlauf.LokalHoechstens));
            }
        }

        public IReadOnlyList<AnmeldeEreignis> Ausstehend()
        {
            lock (_sperre)
            {
                return Lesen().Where(z => !z.Hochgeladen).OrderBy(z => z.Zeit)
                    .Select(Ereignis).ToList();
            }
        }

        public void AlsHochgeladenMarkieren(IEnumerable<string> kennungen)
        {
            var schon = new HashSet<string>(kennungen ?? Enumerable.Empty<string>());
            // An empty set returns before storage is read. Unknown ids are ignored, and storage is
            // rewritten only if some flag actually changed.
            if (schon.Count == 0) return;
            lock (_sperre)
            {
                var zeilen = Lesen();
                bool geaendert = false;
                foreach (Zeile z in zeilen)
                {
                    if (z.Hochgeladen || !schon.Contains(z.Kennung)) continue;
                    z.Hochgeladen = true;
                    geaendert = true;
                }
                if (geaendert) Schreiben(zeilen);
            }
        }

        public void Kuerzen(DateTime jetztUtc)
        {
            lock (_sperre)
            {
                var zeilen = Lesen();
                var gekuerzt = Anmeldeverlauf.Kuerzen(zeilen, z => z.Zeit, jetztUtc,
                    Anmeldeverlauf.LokalHoechstens);
                // Storage is rewritten only when rows were dropped, so a mere reordering by
                // Kuerzen is not saved.
                if (gekuerzt.Count != zeilen.Count) Schreiben(gekuerzt);
            }
        }

        /// <summary>
        /// One-letter JSON keys keep the stored array compact. The g and n keys are omitted when
        /// null, and h is false for every newly added row.
        /// </summary>
        private sealed class Zeile
        {
            [JsonProperty("k")] public string Kennung;
            [JsonProperty("z")] public DateTime Zeit;
            [JsonProperty("a")] public string Art;
            [JsonProperty("e")] public bool Erfolg;
            [JsonProperty("g", NullValueHandling = NullValueHandling.Ignore)] public string Grund;
            [JsonProperty("n", NullValueHandling = NullValueHandling.Ignore)] public string Geraet;
            [JsonProperty("h")] public bool Hochgeladen;
        }
    }
}
