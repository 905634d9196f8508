using System.Reflection;

namespace PribeNex
{
    /// <summary>Angaben zum laufenden Programm, das die Bibliothek nutzt.</summary>
    public static class Anwendung
    {
        /// <summary>
        /// Die Version des gestarteten Programms, nicht die dieser Bibliothek; leer, wenn es
        /// keines gibt (etwa unter einem Testlauf).
        /// </summary>
        public static string Programmversion
        {
            get { return Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? string.Empty; }
        }

        /// <summary>Der Ordner des Programms.</summary>
        public static string GetAssemblyDirectoryName()
        {
            return Self.GetAssemblyDirectoryName();
        }
    }
}
