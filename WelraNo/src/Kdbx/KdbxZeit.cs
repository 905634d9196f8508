using System;
using System.Globalization;

namespace WelraNo.Kdbx
{
    /// <summary>
    /// Zeitangaben im KDBX-4-Format: Sekunden seit 0001-01-01 UTC als 8 Byte (Little Endian) in
    /// Base64.
    /// </summary>
    internal static class KdbxZeit
    {
        internal static string Jetzt()
        {
            return Text(DateTime.UtcNow);
        }

        /// <summary>
        /// A value of unspecified kind counts as UTC; fractions of a second are dropped.
        /// </summary>
        internal static string Text(DateTime zeit)
        {
            var utc = zeit.Kind == DateTimeKind.Local ? zeit.ToUniversalTime() : zeit;
            return Convert.ToBase64String(BitConverter.GetBytes(utc.Ticks / TimeSpan.TicksPerSecond));
        }

        /// <summary>
        /// Always UTC. A missing or unreadable value gives DateTime.MinValue; the ISO form of
        /// KDBX 3 files is read too.
        /// </summary>
        internal static DateTime Lesen(string text)
        {
            var leer = new DateTime(0, DateTimeKind.Utc);
            if (string.IsNullOrEmpty(text))
            {
                return leer;
            }

            DateTime iso;
            if (text.IndexOf('-') > 0 && DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out iso))
            {
                return iso;
            }

            try
            {
                var bytes = Convert.FromBase64String(text);
                if (bytes.Length != 8)
                {
                    return leer;
                }

                var sekunden = BitConverter.ToInt64(bytes, 0);
                var hoechstens = DateTime.MaxValue.Ticks / TimeSpan.TicksPerSecond;
                return sekunden < 0 ? leer
                    : new DateTime(Math.Min(sekunden, hoechstens) * TimeSpan.TicksPerSecond, DateTimeKind.Utc);
            }
            catch (FormatException)
            {
                return leer;
            }
        }
    }
}
