/*
 * Tests Namensumzug, which carries folders, files, registry values and the autostart entry over
 * from an old program name to a new one. The file tests run in a temporary Kern.Ordner that each
 * test disposes. The registry test cannot run in-process, so it compiles a small program against
 * the library and runs it under mono with HOME pointed into that folder. It then compares the
 * program's console output with the expected lines.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.CSharp;
using PribeNex;
using Xunit;

namespace WelraNo.Tests.PribeNex
{
    public class NamensumzugTests : IDisposable
    {
        readonly Kern.Ordner ordner = new Kern.Ordner();

        public void Dispose() { ordner.Dispose(); }

        [Fact]
        public void OrdnerUndDateiWerdenEinmalKopiertUndDasAlteBleibt()
        {
            List<string> protokoll = new List<string>();
            string alt = ordner.Datei("Alt"), neu = ordner.Datei("Neu");
            Directory.CreateDirectory(Path.Combine(alt, "leer"));
            Directory.CreateDirectory(Path.Combine(alt, "Sicherungen", "2024"));
            File.WriteAllText(Path.Combine(alt, "Sicherungen", "2024", "a.kdbx"), "a");
            File.WriteAllText(Path.Combine(alt, "einstellungen.json"), "{}");

            // The first copy succeeds, including an empty subfolder and nested files, and leaves
            // the source in place; a repeat into the same target returns false.
            Assert.True(Namensumzug.Ordner(alt, neu, protokoll.Add));
            Assert.Equal("a", File.ReadAllText(Path.Combine(neu, "Sicherungen", "2024", "a.kdbx")));
            Assert.True(Directory.Exists(Path.Combine(neu, "leer")) && File.Exists(Path.Combine(alt, "einstellungen.json")));
            Assert.False(Namensumzug.Ordner(alt, neu, protokoll.Add));
            // A missing source and a target path containing a NUL character both return false
            // instead of throwing.
            Assert.False(Namensumzug.Ordner(ordner.Datei("fehlt"), ordner.Datei("x"), protokoll.Add));
            Assert.False(Namensumzug.Ordner(alt, "Neu\0", protokoll.Add));

            string datei = Path.Combine(alt, "einstellungen.json");
            Assert.True(Namensumzug.Datei(datei, ordner.Datei("neu.json"), protokoll.Add));
            Assert.False(Namensumzug.Datei(datei, ordner.Datei("neu.json"), protokoll.Add));
            // Three of the six calls write a line. The second line is the failure for the NUL
            // path, naming the source folder with the reason after the colon.
            Assert.Equal(3, protokoll.Count);
            Assert.StartsWith("Namensumzug: Ordner " + alt + " nicht kopiert: ", protokoll[1]);
        }

        [Fact]
        public void RegistryUndAutostartZiehenUm()
        {
            // Mono keeps the registry under HOME, so this part runs in a small program with its own HOME.
            const string Programm = @"using System; using Microsoft.Win32; using PribeNex;
class K { static void Main() {
  const string Lauf = @""Software\Microsoft\Windows\CurrentVersion\Run"";
  using (var k = Registry.CurrentUser.CreateSubKey(@""Software\Alt\Fenster"")) { k.SetValue(""Breite"", 800, RegistryValueKind.DWord); k.SetValue(""Pfad"", ""%HOME%\\x"", RegistryValueKind.ExpandString); }
  using (var k = Registry.CurrentUser.CreateSubKey(Lauf)) k.SetValue(""Alt"", ""alt.exe --infobereich"");
  Console.WriteLine(Namensumzug.Registry(@""Software\Alt"", @""Software\Neu"") + "" "" + Namensumzug.Registry(@""Software\Alt"", @""Software\Neu"") + "" "" + Namensumzug.Registry(@""Software\Fehlt"", @""Software\X""));
  using (var k = Registry.CurrentUser.OpenSubKey(@""Software\Neu\Fenster"")) Console.WriteLine(k.GetValue(""Breite"") + "" "" + k.GetValueKind(""Pfad"") + "" "" + k.GetValue(""Pfad"", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
  Console.WriteLine(Namensumzug.Autostart(""Alt"", ""Neu"", ""/opt/neu/neu.exe"") + "" "" + Namensumzug.Autostart(""Alt"", ""Neu"", ""/opt/neu/neu.exe""));
  using (var k = Registry.CurrentUser.OpenSubKey(Lauf)) Console.WriteLine(k.GetValue(""Neu"") + "" "" + (k.GetValue(""Alt"") ?? ""weg""));
}}";
            // The library is copied beside the compiled program so mono can load it from the
            // working directory.
            string bibliothek = typeof(Namensumzug).Assembly.Location;
            File.Copy(bibliothek, ordner.Datei(Path.GetFileName(bibliothek)));
            // The program references the library by its path and compiles to an executable in the
            // temporary folder; any compiler error fails the test.
            CompilerParameters angaben = new CompilerParameters(new[] { bibliothek }, ordner.Datei("umzug.exe")) { GenerateExecutable = true };
            using (CSharpCodeProvider uebersetzer = new CSharpCodeProvider())
                Assert.Empty(uebersetzer.CompileAssemblyFromSource(angaben, Programm).Errors);
            ProcessStartInfo start = new ProcessStartInfo("mono", "umzug.exe")
            {
                WorkingDirectory = ordner.Pfad, UseShellExecute = false, RedirectStandardOutput = true
            };
            // HOME is redirected so the child process keeps its registry writes inside the
            // temporary folder.
            start.EnvironmentVariables["HOME"] = ordner.Datei("home");
            using (Process lauf = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full pipe cannot block the child;
                // the 30-second wait only bounds its exit.
                string ausgabe = lauf.StandardOutput.ReadToEnd();
                Assert.True(lauf.WaitForExit(30000));
                // The registry copy succeeds once, not again, and not for a missing key. The DWORD
                // and the unexpanded ExpandString survive the copy, and the autostart entry moves
                // only once. The new Run value is the quoted path and the old value is gone, with
                // each line ending in LF.
                Assert.Equal("True False False\n800 ExpandString %HOME%\\x\nTrue False\n\"/opt/neu/neu.exe\" weg\n", ausgabe);
            }
        }
    }
}
