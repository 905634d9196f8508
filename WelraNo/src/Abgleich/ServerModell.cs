/*
 * Data shapes exchanged with the server, plus the exception raised for an invalid server reply or
 * status.
 */
using System;

namespace WelraNo.Abgleich
{
    /// <summary>
    /// Ungültige Antwort oder Status des Servers
    /// </summary>
    public sealed class ServerFehler : Exception
    {
        /// <summary>
        /// Status and Code are fixed at construction, while Version, Fassung and Url can be set
        /// afterwards to attach context. The text becomes the exception message, and ursache
        /// becomes the inner exception.
        /// </summary>
        public ServerFehler(int status, string code, string text, Exception ursache = null)
            : base(text, ursache)
        {
            Status = status;
            Code = code;
        }
        public int Status { get; }
        public string Code { get; }
        public int? Version { get; set; }
        public string Fassung { get; set; }
        public string Url { get; set; }
    }

    public sealed class VorabAntwort
    {
        public byte[] Salz;
        public long Iterationen;
        public int Speicher;
    }
    public sealed class Geraet
    {
        public int Id;
        public string Name;
        public DateTime ZuletztAm;
        public bool Dieses;
    }
    public sealed class TresorStand
    {
        public int Version;
        public long Groesse;
        public DateTime? GeaendertAm;
    }
    public sealed class ServerDatei
    {
        public byte[] Daten;
        public int Version;
    }
    public sealed class Fassung
    {
        public int Version;
        public long Groesse;
        public DateTime ErstelltAm;
        public string Geraet;
    }
    public sealed class TotpEinrichtung
    {
        public string Geheim;
        public string Uri;
    }
}
