using System;

namespace WelraNo.Freigabe
{
    /// <summary>
    /// Das Schlüsselpaar eines gekoppelten PCs mit Salz und MAC, die es an den Tresor binden.
    /// </summary>
    public sealed class Kopplung
    {
        /// <summary>Öffentlicher X25519-Schlüssel, 32 Byte.</summary>
        public byte[] Oeffentlich;
        /// <summary>Geheimer X25519-Schlüssel, 32 Byte.</summary>
        public byte[] Geheim;
        /// <summary>16 Byte.</summary>
        public byte[] Salz;
        /// <summary>HMAC-SHA256 über Schlüssel und E-Mail, 32 Byte.</summary>
        public byte[] Mac;

        /// <summary>Löscht den geheimen Schlüssel.</summary>
        public void Leeren()
        {
            if (Geheim != null) Array.Clear(Geheim, 0, Geheim.Length);
        }
    }

    /// <summary>Ein gekoppelter PC, wie der Server ihn auflistet.</summary>
    public sealed class FreigabePc
    {
        public int Id;
        public string Name;
        /// <summary>DateTime.MinValue, wenn der Server keine Zeit nennt.</summary>
        public DateTime ErstelltAmUtc;
        public DateTime? ZuletztAmUtc;
    }

    /// <summary>Eine gestellte Freigabeanfrage.</summary>
    public sealed class FreigabeAnfrage
    {
        public long Anfrage;
        public DateTime GueltigBisUtc;
        /// <summary>An wie viele Geräte eine Push-Nachricht ging.</summary>
        public int Push;
    }

    /// <summary>Der Stand einer Anfrage; die Antwort nur, wenn sie beantwortet ist.</summary>
    public sealed class FreigabeStand
    {
        public FreigabeStatus Status;
        public byte[] Antwort;
    }

    /// <summary>Eine offene Anfrage, wie sie das Gerät mit dem Tresor sieht.</summary>
    public sealed class OffeneFreigabe
    {
        public long Anfrage;
        public byte[] Nonce;
        public DateTime GueltigBisUtc;
        public DateTime ErstelltAmUtc;
        public int GeraetId;
        public string PcName;
        public byte[] Oeffentlich;
        public byte[] Salz;
        public byte[] Mac;
    }
}
