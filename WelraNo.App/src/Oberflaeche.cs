using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PribeNex;

namespace WelraNo.App
{
	/// <summary>
	/// Gemeinsames der Oberfläche: Farbschema, Schriftgröße, Programmsymbol, die
	/// Hilfe und das Öffnen von Dateien und Seiten.
	/// </summary>
	internal static class Oberflaeche
	{
		public const string Programmname = "WelraNo";
		public const string HomepageUrl = "https://www.softwarehaus.example";
		public const string SpendenUrl = "https://paypal.me/BeispielSpenden";
		public static string VersionsAdresse = "https://softwarehaus.example/downloads/welrano-version.json";

		private static Einstellungen? _einstellungen;

		/// <summary>
		/// Die Einstellungen des Programms; ohne vorherige Zuweisung werden sie
		/// beim ersten Zugriff geladen.
		/// </summary>
		public static Einstellungen Einstellungen
		{
			get
			{
				// Loaded on the first read and cached after that; the setter replaces the cached
				// instance.
				return _einstellungen ??= Einstellungen.Laden();
			}
			internal set
			{
				_einstellungen = value;
			}
		}

		public static Version Version => Assembly.GetExecutingAssembly().GetName().Version!;

		/// <summary>
		/// Pro Prozess einmal, vor dem ersten Formular.
		/// </summary>
		public static void Starten()
		{
			// The filter is registered for the whole application, so it sees the keys of every
			// form.
			Application.AddMessageFilter(new LesehilfeTasten());

			Farbschema.Aktivieren(Einstellungen.Dunkel);
			Lesehilfe.Setze(Einstellungen.Schriftgroesse);
			// Handlers are attached only after the saved values are applied, so applying them
			// cannot reach DesignMerken or SchriftMerken.
			Farbschema.Geaendert += DesignMerken;
			Lesehilfe.Geaendert += SchriftMerken;

			Bildschirmschutz.Erlauben(Einstellungen.BildschirmfotosErlauben);
			PasswortFeld.BeimOeffnenAnzeigen = Einstellungen.PasswoerterAnzeigen;
		}

		/// <summary>
		/// Übernimmt aus den Einstellungen, ob Bildschirmfotos erlaubt sind.
		/// </summary>
		internal static void SchutzUebernehmen()
		{
			Bildschirmschutz.Erlauben(Einstellungen.BildschirmfotosErlauben);
		}

		internal static void DesignMerken(object? sender, EventArgs e)
		{
			// Returns without writing when the setting already matches, so repeated events cause
			// no file access.
			if (Einstellungen.Dunkel == Farbschema.Dunkel)
			{
				return;
			}

			Einstellungen.Dunkel = Farbschema.Dunkel;
			EinstellungenSpeichern();
		}

		internal static void SchriftMerken(object? sender, EventArgs e)
		{
			if (Einstellungen.Schriftgroesse == Lesehilfe.Prozent)
			{
				return;
			}

			Einstellungen.Schriftgroesse = Lesehilfe.Prozent;
			EinstellungenSpeichern();
		}

		/// <summary>
		/// Wie <see cref="Einstellungen.Speichern()"/>, aber ein nicht beschreibbarer
		/// Programmordner wird protokolliert, statt das Programm abzubrechen.
		/// </summary>
		internal static bool EinstellungenSpeichern()
		{
			// Only IO and access errors are caught; anything else still propagates to the caller.
			try
			{
				Einstellungen.Speichern();
				return true;
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				Protokoll.Fehler("Einstellungen speichern", ex);
				return false;
			}
		}

		/// <summary>
		/// Startet ein Programm oder öffnet eine Datei oder Seite und meldet, falls
		/// Windows das Ziel nicht öffnen kann.
		/// </summary>
		public static bool OeffnenMitHinweis(IWin32Window? besitzer, string ziel, string was)
		{
			try
			{
				Oeffnen(ziel);
				return true;
			}
			catch (Exception ex) when (IstOeffnenFehler(ex))
			{
				Protokoll.Fehler("Öffnen", ex);
				FehlerZeigen(besitzer, was + " ließ sich nicht öffnen. Prüfe in den Windows-Einstellungen "
					+ "unter Standard-Apps, ob dafür ein Programm eingestellt ist, und versuch es noch einmal.");
				return false;
			}
		}

		/// <summary>
		/// Die Ausnahmen, mit denen das Öffnen über die Shell scheitern kann.
		/// </summary>
		internal static bool IstOeffnenFehler(Exception ex)
		{
			// Kept separate so callers that open without OeffnenMitHinweis can filter with the
			// same set.
			return ex is Win32Exception or InvalidOperationException or FileNotFoundException or IOException or UnauthorizedAccessException;
		}

		/// <summary>
		/// Meldet ein Formular an: Programmsymbol, Lesehilfe, Farbschema und
		/// Bildschirmschutz.
		/// </summary>
		public static void Anmelden(Form form)
		{
			Programmsymbol.Setzen(form);
			LesehilfeFenster.Anmelden(form);
			Farbschema.Anmelden(form);
			Bildschirmschutz.Anmelden(form);
		}

		/// <summary>
		/// Passt die Schrift eines Kontextmenüs an die Menüschrift des Systems und
		/// den Faktor der Lesehilfe an.
		/// </summary>
		internal static void MenueSkalieren(ContextMenuStrip menue)
		{
			// Rounded to one decimal, for example 9 pt × 1.5 = 13.5 pt.
			float groesse = (float)Math.Round(SystemFonts.MenuFont.SizeInPoints * Lesehilfe.Faktor, 1);
			// The tolerance keeps the menu font, and with it the menu layout, from being replaced
			// when only float rounding differs.
			if (menue.Font != null && Math.Abs(menue.Font.SizeInPoints - groesse) < 0.05f
				&& menue.Font.FontFamily.Name == SystemFonts.MenuFont.FontFamily.Name)
			{
				return;
			}

			menue.Font = new Font(SystemFonts.MenuFont.FontFamily, groesse);
		}

		/// <summary>
		/// Startet ein Programm oder öffnet eine Datei oder Seite über die Shell.
		/// </summary>
		public static void Oeffnen(string ziel)
		{
			Starter(ziel);
		}

		/// <summary>
		/// Schreibt die Hilfe als HTML-Seite in den Ordner für Zwischendateien und
		/// öffnet sie im Standardbrowser, auf Wunsch an einem bestimmten Abschnitt.
		/// </summary>
		public static void HilfeOeffnen(IWin32Window? besitzer = null, string? abschnitt = null)
		{
			string pfad;
			try
			{
				// The folder and file name are fixed, so each call overwrites the previous help
				// page.
				string ordner = Path.Combine(Path.GetTempPath(), Programmname);
				Directory.CreateDirectory(ordner);
				pfad = Path.Combine(ordner, "hilfe.html");
				// Written without a byte order mark.
				File.WriteAllText(pfad, HilfeText(abschnitt), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				Protokoll.Fehler("Hilfe schreiben", ex);
				FehlerZeigen(besitzer, "Die Hilfe ließ sich nicht öffnen, weil der Ordner für Zwischendateien gerade nicht beschreibbar ist. Versuch es gleich noch einmal.");
				return;
			}

			// Opening stays outside the try so its failures get the message about default apps
			// instead.
			OeffnenMitHinweis(besitzer, pfad, "Die Hilfe");
		}

		internal static string HilfeText(string? abschnitt = null)
		{
			// A section that is not made of lowercase letters only, or has no matching id, yields
			// the page unchanged, and it opens at the top.
			string text = HilfeText(Assembly.GetExecutingAssembly());
			// Nur Kleinbuchstaben, damit der Abschnitt nichts ins Skript einschleusen kann.
			return string.IsNullOrEmpty(abschnitt) || !Regex.IsMatch(abschnitt, "^[a-z]+$") || !text.Contains("id=\"" + abschnitt + "\"")
				? text
				: text.Replace("</body>", "<script>location.replace('#" + abschnitt + "');</script>\n</body>");
		}

		/// <summary>
		/// Setzt Programmsymbol, Version und helles oder dunkles Design in die Hilfe
		/// ein. Die <c>id</c>s des Symbols bekommen ein Präfix, damit sie nicht mit
		/// denen der Seite zusammenstoßen.
		/// </summary>
		private static string HilfeText(Assembly assembly)
		{
			// The three replacements belong together: an id renamed without its url(# and href="#
			// references leaves those references pointing at nothing.
			string symbol = Ressource(assembly, "WelraNo.Programmsymbol.svg")
				.Replace("id=\"", "id=\"ps-")
				.Replace("url(#", "url(#ps-")
				.Replace("href=\"#", "href=\"#ps-");
			string klein = Ressource(assembly, "WelraNo.Programmsymbol-klein.svg");
			// The class is added only if the template's opening tag matches this exact string.
			return Ressource(assembly, "WelraNo.hilfe.html")
				.Replace("{{SYMBOL}}", symbol)
				.Replace("{{SYMBOL_KLEIN}}", Uri.EscapeDataString(klein))
				.Replace("{{VERSION}}", Version.ToString())
				.Replace("<html lang=\"de\">", "<html lang=\"de\" class=\"" + (Farbschema.Dunkel ? "dunkel" : "hell") + "\">");
		}

		private static string Ressource(Assembly a, string name)
		{
			// A resource name not found in the assembly gives null, which StreamReader rejects
			// with ArgumentNullException.
			using (Stream s = a.GetManifestResourceStream(name)!)
			using (StreamReader r = new StreamReader(s, Encoding.UTF8))
			{
				return r.ReadToEnd();
			}
		}

		/// <summary>
		/// Öffnet die Nutzungsbedingungen neben dem Programm, falls sie dort liegen,
		/// sonst die Website.
		/// </summary>
		public static void NutzungsbedingungenOeffnen(IWin32Window? besitzer = null)
		{
			// BaseDirectory is the program folder, not the current working directory.
			string datei = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LICENSE.txt");
			OeffnenMitHinweis(besitzer, File.Exists(datei) ? datei : HomepageUrl, "Die Nutzungsbedingungen");
		}

		/// <summary>
		/// Fehler beim Öffnen einer Datei oder Seite. Vorgabe zeigt <see cref="PribeNex.Meldung"/>;
		/// austauschbar, etwa für Tests.
		/// </summary>
		internal static Action<IWin32Window?, string> FehlerZeigen = (besitzer, text) =>
			Meldung.Zeige(besitzer, text, Programmname, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

		/// <summary>
		/// Das Öffnen an sich — der einzige Punkt, an dem ein Prozess startet.
		/// </summary>
		internal static Action<string> Starter = ziel =>
		{
			using Process? prozess = Process.Start(new ProcessStartInfo(ziel) { UseShellExecute = true });
		};
	}
}
