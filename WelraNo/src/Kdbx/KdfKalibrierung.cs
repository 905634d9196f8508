using System;
using System.Diagnostics;
using Sodium;

namespace WelraNo.Kdbx
{
    /// <summary>
    /// Misst, wie viele Argon2id-Durchläufe dieser Rechner in der Zielzeit schafft.
    /// </summary>
    public static class KdfKalibrierung
    {
        /// <summary>Wie lange das Öffnen auf einem PC dauern soll.</summary>
        public static readonly TimeSpan ZielDauerPc = TimeSpan.FromSeconds(1);

        /// <summary>Libsodium rechnet Argon2 erst ab drei Durchläufen.</summary>
        private const ulong MindestDurchlaeufe = 3;

        /// <summary>
        /// Runs Argon2id once with the minimum pass count and the given memory (bytes), then
        /// scales the passes to the target time. Never fewer than three.
        /// </summary>
        public static KdfParameter Messen(TimeSpan zielDauer, ulong speicher)
        {
            var probe = new KdfParameter(SodiumCore.GetRandomBytes(KdfParameter.SalzLaenge), MindestDurchlaeufe, speicher);
            var uhr = Stopwatch.StartNew();
            var ergebnis = Argon2.Ableiten(new byte[32], probe);
            uhr.Stop();
            Array.Clear(ergebnis, 0, ergebnis.Length);

            // The time grows linearly with the passes; at least one millisecond avoids a division
            // by zero on a very fast run.
            var jeDurchlauf = Math.Max(uhr.Elapsed.TotalMilliseconds, 1.0) / MindestDurchlaeufe;
            var durchlaeufe = Math.Max(MindestDurchlaeufe, (ulong)Math.Round(zielDauer.TotalMilliseconds / jeDurchlauf));
            return new KdfParameter(SodiumCore.GetRandomBytes(KdfParameter.SalzLaenge), durchlaeufe, speicher);
        }
    }
}
