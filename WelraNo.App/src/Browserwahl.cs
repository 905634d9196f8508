using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Microsoft.Win32;
using WelraNo.Tresore;

namespace WelraNo.App
{
    /// <summary>Ein auf diesem Rechner angemeldeter Browser.</summary>
    internal sealed class InstallierterBrowser
    {
        /// <summary>Der Schlüsselname unter StartMenuInternet, etwa „Firefox-308046B0AF4A39CB“.</summary>
        public string Kennung { get; set; }
        public string Name { get; set; }
        /// <summary>Der Pfad der Programmdatei.</summary>
        public string Programm { get; set; }
    }

    /// <summary>
    /// Welche Browser installiert sind (wie Windows sie unter Clients\StartMenuInternet führt)
    /// und welchen ein Eintrag gewählt hat.
    /// </summary>
    internal static class Browserwahl
    {
        private const string Pfad = @"SOFTWARE\Clients\StartMenuInternet";
        internal const string Feld = "MPM_Browser";

        /// <summary>Die installierten Browser, nach Namen; die des Benutzers vor denen des Rechners.</summary>
        internal static IList<InstallierterBrowser> Installierte()
        {
            List<InstallierterBrowser> liste = new List<InstallierterBrowser>();
            foreach (RegistryKey wurzel in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using (RegistryKey clients = wurzel.OpenSubKey(Pfad, false))
                    {
                        if (clients == null) continue;
                        foreach (string kennung in clients.GetSubKeyNames())
                        {
                            if (Finden(liste, kennung) != null) continue;
                            using (RegistryKey b = clients.OpenSubKey(kennung, false))
                            using (RegistryKey befehl = b?.OpenSubKey(@"shell\open\command", false))
                            {
                                string programm = Programm(befehl?.GetValue(null) as string);
                                if (programm == null) continue;
                                string name = b.GetValue(null) as string;
                                liste.Add(new InstallierterBrowser
                                {
                                    Kennung = kennung,
                                    Name = string.IsNullOrEmpty(name) ? kennung : name,
                                    Programm = programm,
                                });
                            }
                        }
                    }
                }
                catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException || ex is System.IO.IOException)
                {
                    Protokoll.Fehler("Browser suchen", ex);
                }
            }
            return liste.OrderBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>Der Browser mit der Kennung (ohne Rücksicht auf Groß- und Kleinschreibung) oder null.</summary>
        internal static InstallierterBrowser Finden(IList<InstallierterBrowser> liste, string kennung)
        {
            return liste.FirstOrDefault(b => string.Equals(b.Kennung, kennung, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Der im Eintrag gewählte Browser; leer, wenn keiner gewählt ist oder der Eintrag erst entsteht.</summary>
        internal static string KennungVon(Eintrag eintrag)
        {
            return eintrag == null ? string.Empty : eintrag.LiesFeld(Feld).Trim();
        }

        // The program path of a shell command: the quoted part, or everything up to the first
        // blank.
        private static string Programm(string befehl)
        {
            befehl = (befehl ?? string.Empty).Trim();
            if (befehl.Length == 0) return null;
            if (befehl[0] == '"')
            {
                int ende = befehl.IndexOf('"', 1);
                return ende > 1 ? befehl.Substring(1, ende - 1) : null;
            }
            int leer = befehl.IndexOf(' ');
            return leer < 0 ? befehl : befehl.Substring(0, leer);
        }
    }
}
