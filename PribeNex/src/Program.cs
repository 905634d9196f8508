/*
 * Defines a seven-member status enum; Gueltig is zero, so it is the default value.
 */
using System.IO.Compression;

namespace PribeNex
{
    public enum PortabelStatus
    {
        Gueltig,
        Fehlt,
        Beschaedigt,
        AnderesProgramm,
        AndereAnmeldung,
        Abgelaufen,
        Gesperrt
    }
}
