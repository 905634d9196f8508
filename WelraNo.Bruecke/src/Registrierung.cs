/*
 * Writes the native messaging manifests as JSON files into the given folder and points registry
 * keys below the given root at them, one key per browser path. Chrome and Edge share one manifest
 * that lists allowed origins. Firefox gets its own manifest with the extension id and is
 * registered only on request. Registering without Firefox removes any earlier Firefox key and
 * file, so each call leaves just the requested browsers registered. Abmelden removes all keys and
 * both files, and neither method catches exceptions from the registry or the file system.
 */
using System.IO;
using System.Linq;
using WelraNo.Browser;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;

namespace WelraNo.Bruecke
{
    // Die Registrierung des Native-Messaging-Hosts: das Manifest, das der Browser liest, und der
    // Verweis darauf unter `HKCU`.
    internal static class Registrierung
    {
        /// <summary>
        /// Chrome and Edge read the same manifest file; below each of these paths a subkey named
        /// after the host is created.
        /// </summary>
        internal static readonly string[] ChromiumPfade = new[]
        {
            @"Software\Google\Chrome\NativeMessagingHosts\",
            @"Software\Microsoft\Edge\NativeMessagingHosts\"
        };

        internal const string FirefoxPfad = @"Software\Mozilla\NativeMessagingHosts\";
        private const string ChromiumDatei = "browser-chromium.json";
        private const string FirefoxDatei = "browser-firefox.json";
        private const string Host = BrowserVerbindung.HostName;
        private const string Beschreibung = "WelraNo";
        private const string Handlungsart = "stdio";
        private const string ChromiumHerkunftsschema = "chrome-extension://";

        // Die Wurzel ist ein Parameter, damit man die Einträge in einem eigenen Zweig
        // prüfen kann.
        public static void Registrieren(string ordner, RegistryKey wurzel, bool firefox = false)
        {
            // The manifest's "path" is the absolute location of the bridge inside the same folder
            // as the manifests.
            var exe = Path.Combine(ordner, "WelraNo-Bruecke.exe");
            var chromiumDatei = Path.Combine(ordner, ChromiumDatei);
            var firefoxDatei = Path.Combine(ordner, FirefoxDatei);

            // Keine Byte-Order-Marke.
            var utf8OhneBom = new System.Text.UTF8Encoding(false);
            // Files are written before any registry key, so if writing throws, no key from this
            // call points at the manifest. The encoding is UTF-8 with indented JSON.
            File.WriteAllText(chromiumDatei, ChromiumManifest(exe).ToString(Formatting.Indented), utf8OhneBom);
            if (firefox)
            {
                File.WriteAllText(firefoxDatei, FirefoxManifest(exe).ToString(Formatting.Indented), utf8OhneBom);
            }

            foreach (var pfad in ChromiumPfade)
            {
                using (var schluessel = wurzel.CreateSubKey(pfad + Host))
                {
                    // The empty name sets the key's default value, which holds the absolute
                    // manifest path.
                    schluessel.SetValue("", chromiumDatei);
                }
            }

            if (firefox)
            {
                using (var schluessel = wurzel.CreateSubKey(FirefoxPfad + Host))
                {
                    schluessel.SetValue("", firefoxDatei);
                }
            }
            else
            {
                // With false as second argument a missing key raises no exception, so this also
                // runs cleanly on a first registration.
                wurzel.DeleteSubKeyTree(FirefoxPfad + Host, false);
                if (File.Exists(firefoxDatei))
                {
                    File.Delete(firefoxDatei);
                }
            }
        }

        public static void Abmelden(string ordner, RegistryKey wurzel)
        {
            foreach (var pfad in ChromiumPfade)
            {
                wurzel.DeleteSubKeyTree(pfad + Host, false);
            }
            wurzel.DeleteSubKeyTree(FirefoxPfad + Host, false);

            // Both manifest files are removed if present, whether or not Firefox was ever
            // registered.
            foreach (var datei in new[] { ChromiumDatei, FirefoxDatei })
            {
                var pfad = Path.Combine(ordner, datei);
                if (File.Exists(pfad))
                {
                    File.Delete(pfad);
                }
            }
        }

        internal static JObject ChromiumManifest(string exe)
        {
            return new JObject
            {
                ["name"] = Host,
                ["description"] = Beschreibung,
                ["path"] = exe,
                ["type"] = Handlungsart,
                ["allowed_origins"] = new JArray(
                    BrowserVerbindung.ChromiumKennungen.Select(
                        (k) => ChromiumHerkunftsschema + k + "/"))
            };
        }

        // Firefox will `allowed_extensions` mit der Kennung statt `allowed_origins`.
        internal static JObject FirefoxManifest(string exe)
        {
            // The Firefox extension identifier is the one BrowserVerbindung accepts as origin.
            return new JObject
            {
                ["name"] = Host,
                ["description"] = Beschreibung,
                ["path"] = exe,
                ["type"] = Handlungsart,
                ["allowed_extensions"] = new JArray(BrowserVerbindung.FirefoxKennung)
            };
        }
    }
}
