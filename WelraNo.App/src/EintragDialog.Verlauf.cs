using System.Windows.Forms;
using PribeNex;
using WelraNo.Sicherheit;
using WelraNo.Tresore;

namespace WelraNo.App
{
    /// <summary>Der Verlauf des Eintrags: frühere Fassungen ansehen und eine davon wiederherstellen.</summary>
    sealed partial class EintragDialog
    {
        /// <summary>Der Knopf „Verlauf …", für Tests. Sein Aufruf öffnet den Verlauf.</summary>
        internal Button VerlaufKnopfFuerTest => _verlaufKnopf;

        /// <summary>Öffnet den Verlauf. Wurde eine Fassung wiederhergestellt, schließt das Fenster mit OK.</summary>
        internal void VerlaufOeffnen()
        {
            // A new entry has no history.
            if (_eintrag == null) { return; }

            bool wiederhergestellt;
            using (VerlaufDialog verlauf = new VerlaufDialog(_eintrag))
            {
                verlauf.ShowDialog(this);
                // Read before the dialog is disposed.
                wiederhergestellt = verlauf.Wiederhergestellt;
            }

            if (!wiederhergestellt) { return; }

            // The restored version is already in _eintrag; nothing typed in this window is
            // written, so those changes are lost. Closing with OK also skips the unsaved-password
            // question.
            Ergebnis = _eintrag;
            DialogResult = DialogResult.OK;
        }
    }
}
