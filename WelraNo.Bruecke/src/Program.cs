using System;
using System.IO;
using Microsoft.Win32;

namespace WelraNo.Bruecke
{
    // Die Brücke ist eine kleine, zusätzliche ausführbare Datei neben der des Programms.
    // Sie wird auf zwei Arten aufgerufen:
    //
    //   WelraNo-Bruecke.exe <herkunft>    Native-Messaging-Aufruf des Browsers; die
    //                                               Nachrichten laufen über die Standardeingabe und
    //                                               -ausgabe im Nachrichtenrahmen-Format.
    //   WelraNo-Bruecke.exe --registrieren [--firefox]
    //                                               Trägt sie beim Browser ein.
    //   WelraNo-Bruecke.exe --abmelden    Entfernt die Einträge wieder.
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var ordner = AppDomain.CurrentDomain.BaseDirectory;

            // Only the first argument selects registration, and "--firefox" counts only as the
            // exact second of exactly two arguments, so any other tail registers Chromium only.
            if (args.Length >= 1 && (args[0] == "--registrieren" || args[0] == "--abmelden"))
            {
                try
                {
                    if (args[0] == "--registrieren")
                        Registrierung.Registrieren(
                            ordner,
                            Registry.CurrentUser,
                            args.Length == 2 && args[1] == "--firefox");
                    else
                        Registrierung.Abmelden(ordner, Registry.CurrentUser);
                    return 0;
                }
                catch (Exception ausnahme) when (
                    ausnahme is IOException ||
                    ausnahme is UnauthorizedAccessException ||
                    ausnahme is System.Security.SecurityException)
                {
                    // Exit code 2 marks a file or registry access failure during registration,
                    // apart from 1 for relay failures; any other exception is not caught here.
                    return 2;
                }
            }

            try
            {
                // Any other first argument, or none, is treated as a browser call.
                Weiterleitung.Ausfuehren(
                    Console.OpenStandardInput(),
                    Console.OpenStandardOutput(),
                    Weiterleitung.Herkunft(args),
                    Weiterleitung.PipeName(),
                    ordner);
                return 0;
            }
            catch (Exception)
            {
                // Any failure while relaying ends the process with 1, and nothing more is written
                // to standard output after that point.
                return 1;
            }
        }
    }
}
