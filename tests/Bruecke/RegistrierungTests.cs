/*
 * Runs the bridge executable as a separate process three times against one temporary HOME: first
 * registering with --firefox, then registering without it, then unregistering. After each run it
 * checks the registry values files and manifest JSON the bridge left behind. Starten launches the
 * process and Schluessel computes where each registry key's values.xml lands. The steps run in
 * order on the same folder, so each one sees what the previous one wrote, and the whole folder is
 * deleted at the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using WelraNo.Browser;
using Xunit;

namespace WelraNo.Tests.Bruecke
{
    /// <summary>
    /// Runs the bridge as the setup would, in a copy of its folder and with its own HOME, so Mono's
    /// registry (~/.mono/registry) is a fresh one.
    /// </summary>
    public class RegistrierungTests
    {
        /// <summary>The bridge in <paramref name="ordner"/>; <paramref name="eingabe"/> on its standard input, its output into <paramref name="ausgabe"/>.</summary>
        internal static int Starten(string ordner, string home, string argumente, byte[] eingabe = null, Stream ausgabe = null)
        {
            var exe = Path.Combine(ordner, "WelraNo-Bruecke.exe");
            // A non-null Mono.Runtime type means the tests run on Mono, where the exe must be
            // started through the mono command with its quoted path as the first argument;
            // elsewhere the exe is started directly.
            var mono = Type.GetType("Mono.Runtime") != null;
            var start = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + argumente)
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
            // Pointing HOME at the test folder makes the bridge write its registry entries under
            // that folder instead of the user's real profile.
            start.EnvironmentVariables["HOME"] = home;
            using (var p = Process.Start(start))
            {
                if (eingabe != null) p.StandardInput.BaseStream.Write(eingabe, 0, eingabe.Length);
                // Input is closed even when nothing was written, which gives the bridge end of
                // input so it does not wait for more.
                p.StandardInput.Close();
                // Output is read to its end before WaitForExit, because redirected output left
                // unread could fill the pipe and keep the process from exiting; without ausgabe
                // the output is discarded.
                p.StandardOutput.BaseStream.CopyTo(ausgabe ?? Stream.Null);
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        private static string Schluessel(string home, string browser)
        {
            // Gives the values.xml that Mono keeps for
            // CurrentUser\software\<browser>\nativemessaginghosts\<HostName>; browser may contain
            // a path separator, as google/chrome does.
            return Path.Combine(home, ".mono", "registry", "CurrentUser", "software", browser, "nativemessaginghosts",
                BrowserVerbindung.HostName, "values.xml");
        }

        [Fact]
        public void RegistrierenUndAbmelden()
        {
            var home = Path.Combine(Path.GetTempPath(), "welrano-bruecke-" + Guid.NewGuid().ToString("N"));
            var ordner = Path.Combine(home, "programm");
            Directory.CreateDirectory(ordner);
            try
            {
                // Only these four files are copied, so the bridge runs from a folder of its own
                // and the manifests it writes land there beside it.
                foreach (var datei in new[] { "WelraNo-Bruecke.exe", "WelraNo.Kern.dll", "Newtonsoft.Json.dll", "Sodium.Core.dll" })
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, datei), Path.Combine(ordner, datei));
                var chrome = Schluessel(home, Path.Combine("google", "chrome"));
                var firefox = Schluessel(home, "mozilla");

                // One run registers Chrome and Edge against the shared chromium manifest and
                // registers Firefox against its own manifest.
                Assert.Equal(0, Starten(ordner, home, "--registrieren --firefox"));
                Assert.Contains(Path.Combine(ordner, "browser-chromium.json"), File.ReadAllText(chrome));
                Assert.Contains(Path.Combine(ordner, "browser-chromium.json"), File.ReadAllText(Schluessel(home, Path.Combine("microsoft", "edge"))));
                Assert.Contains(Path.Combine(ordner, "browser-firefox.json"), File.ReadAllText(firefox));
                var manifest = JObject.Parse(File.ReadAllText(Path.Combine(ordner, "browser-firefox.json")));
                // The names written are the ones the bridge and the program accept.
                Assert.Equal(BrowserVerbindung.HostName, (string)manifest["name"]);
                Assert.Equal(Path.Combine(ordner, "WelraNo-Bruecke.exe"), (string)manifest["path"]);
                Assert.True(BrowserVerbindung.IstErlaubteHerkunft((string)manifest["allowed_extensions"].Single()));
                var chromium = JObject.Parse(File.ReadAllText(Path.Combine(ordner, "browser-chromium.json")));
                Assert.All(chromium["allowed_origins"], o => Assert.True(BrowserVerbindung.IstErlaubteHerkunft((string)o)));

                // Without --firefox an earlier Firefox registration goes away.
                Assert.Equal(0, Starten(ordner, home, "--registrieren"));
                Assert.True(File.Exists(chrome));
                Assert.False(File.Exists(firefox) || File.Exists(Path.Combine(ordner, "browser-firefox.json")));

                Assert.Equal(0, Starten(ordner, home, "--abmelden"));
                Assert.False(File.Exists(chrome) || File.Exists(Path.Combine(ordner, "browser-chromium.json")));
            }
            finally
            {
                // Removes the copied program, the manifests and the registry together, since all
                // of them live under home.
                Directory.Delete(home, true);
            }
        }
    }
}
