using System.Windows.Forms;

namespace WelraNo.App
{
    /// <summary>Lässt die letzte Spalte einer Liste die freie Breite rechts ausfüllen.</summary>
    internal static class SpaltenFuellen
    {
        internal static void Anbinden(ListView liste)
        {
            // The width the last column was given is its minimum; below it the list scrolls
            // sideways.
            int mindestens = liste.Columns.Count > 0 ? liste.Columns[liste.Columns.Count - 1].Width : 0;
            liste.HandleCreated += delegate { Fuellen(liste, mindestens); };
            liste.ClientSizeChanged += delegate { Fuellen(liste, mindestens); };
        }

        private static void Fuellen(ListView liste, int mindestens)
        {
            if (!liste.IsHandleCreated || liste.Columns.Count == 0) return;
            int letzte = liste.Columns.Count - 1;
            int frei = liste.ClientSize.Width;
            for (int i = 0; i < letzte; i++) frei -= liste.Columns[i].Width;
            int breite = System.Math.Max(mindestens, frei);
            if (liste.Columns[letzte].Width != breite) liste.Columns[letzte].Width = breite;
        }
    }
}
