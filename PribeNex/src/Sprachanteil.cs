/*
 * Pairs a text with its language; a null language becomes "unbekannt" and null text becomes empty,
 * so neither property is ever null.
 */
namespace PribeNex
{
    /// <summary>Ein Textteil mit der Sprache, in der er geschrieben ist.</summary>
    public sealed class Sprachanteil
    {
        public Sprachanteil(string sprache, string text)
        {
            Sprache = sprache ?? "unbekannt";
            Text = text ?? string.Empty;
        }

        public string Sprache { get; }

        public string Text { get; }
    }
}
