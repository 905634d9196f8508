/*
 * Plain data record for a candidate: id, host, user, kind, and the title and identifier of an
 * entry.
 */
using Newtonsoft.Json;
using WelraNo.Tresore;

namespace WelraNo.App
{
    internal sealed class KandidatInfo
    {
        internal string Id;
        internal string Host;
        internal string Benutzer;
        internal string Art;
        internal string EintragTitel;
        internal string EintragKennung;
    }
}
