using System;
using System.IO.Compression;
using System.Security.Cryptography;

namespace PribeNex
{
/// <summary>
/// Ein Paket, das nicht gelesen oder ausgepackt werden kann. <see cref="Art"/> nennt
/// den Grund, <see cref="Eintrag"/> den betroffenen Eintrag, falls es einen gibt.
/// </summary>
public sealed class PaketFehler : Exception
{
    /// <summary>
    /// Eintrag stays null when the error concerns the package as a whole.
    /// </summary>
    public PaketFehler(PaketFehlerArt art, string meldung, string eintrag = null, Exception innere = null)
        : base(meldung, innere)
    {
        Art = art;
        Eintrag = eintrag;
    }

    public PaketFehlerArt Art { get; private set; }
    public string Eintrag { get; private set; }
}

/// <summary>Eine Datei, die ins Paket aufgenommen werden soll: entweder aus einer Quelldatei oder aus Daten im Speicher.</summary>
public sealed class PaketDatei
{
    /// <summary>
    /// Only the two factories call this constructor, so exactly one of Quelle and Daten is set.
    /// </summary>
    private PaketDatei(string eintrag, string quelle, byte[] daten)
    {
        Eintrag = eintrag;
        Quelle = quelle;
        Daten = daten;
    }

    /// <summary>Der Name des Eintrags im Paket.</summary>
    public string Eintrag { get; private set; }

    /// <summary>Die zu verpackende Datei, wenn <see cref="Daten"/> leer ist.</summary>
    public string Quelle { get; private set; }

    /// <summary>Der unmittelbar aufzunehmende Inhalt, wenn es keine Quelldatei gibt.</summary>
    public byte[] Daten { get; private set; }

    /// <summary>
    /// Eintrag is not checked here; only a blank source path is rejected.
    /// </summary>
    public static PaketDatei AusDatei(string eintrag, string quelle)
    {
        if (string.IsNullOrWhiteSpace(quelle))
        {
            throw new ArgumentException("Die Quelldatei fehlt.", "quelle");
        }
        return new PaketDatei(eintrag, quelle, null);
    }

    /// <summary>
    /// An empty array is accepted here; only null is rejected.
    /// </summary>
    public static PaketDatei AusDaten(string eintrag, byte[] daten)
    {
        if (daten == null)
        {
            throw new ArgumentNullException("daten");
        }
        return new PaketDatei(eintrag, null, daten);
    }
}

/// <summary>Ein einzelner Eintrag des Pakets.</summary>
public sealed class PaketEintrag
{
    /// <summary>
    /// The constructor is internal, so code outside this assembly can read entries but cannot
    /// create them.
    /// </summary>
    internal PaketEintrag(string name, long laenge, string pruefsumme)
    {
        Name = name;
        Laenge = laenge;
        Pruefsumme = pruefsumme;
    }

    public string Name { get; private set; }
    /// <summary>Die Länge des entpackten Inhalts.</summary>
    public long Laenge { get; private set; }
    /// <summary>Die Prüfsumme des entpackten Inhalts.</summary>
    public string Pruefsumme { get; private set; }
}
}
