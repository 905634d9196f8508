/*
 * Drives SmtpMail end to end. A helper writes mconfig.bin into the assembly directory, SmtpMail
 * loads it, and a MiniSmtp server on a loopback port records the login, envelope and body it
 * receives. Dispose deletes that file after every test, so each test starts without a
 * configuration; the second test relies on this for its not-found case.
 */
using System;
using System.IO;
using PribeNex;
using Xunit;

namespace WelraNo.Tests.PribeNex
{
    /// <summary>
    /// SmtpMail with its config file beside the program (here the test folder), written by
    /// Musterdateien.SmtpKonfig, sending to a minimal SMTP server on 127.0.0.1.
    /// </summary>
    public class SmtpMailTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so this runs after every test. File.Delete
        /// does not throw when the file is already gone.
        /// </summary>
        public void Dispose() { File.Delete(Path.Combine(Anwendung.GetAssemblyDirectoryName(), "mconfig.bin")); }

        [Fact]
        public void MailGehtMitDenAngabenDerKonfigurationsdateiAnDenServer()
        {
            using (MiniSmtp server = new MiniSmtp())
            {
                Musterdateien.SmtpKonfig(server.Port, "Geheim-äß-123");
                SmtpMail mail = SmtpMail.LadeAusKonfigDatei();
                // The recipients are separated by a semicolon, and the server must see each one as
                // its own RCPT address, in the order given.
                Assert.True(mail.Send("versand@example.org", "anna@example.org;bob@example.org", "Bericht März", "Der Bericht liegt bei.", out string fehler), fehler);
                // Lauf is awaited for up to five seconds so that the recorded login, sender,
                // recipients and data are complete before they are compared.
                Assert.True(server.Lauf.Wait(5000));
                // The login is recorded as user:password, so the non-ASCII password must reach the
                // server unchanged.
                Assert.Equal("versand@example.org:Geheim-äß-123", server.Anmeldung);
                Assert.Equal("<versand@example.org>", server.Absender);
                Assert.Equal(new[] { "<anna@example.org>", "<bob@example.org>" }, server.Empfaenger);
                Assert.Contains("Der Bericht liegt bei.", server.Daten);
            }
            // Attachments listed as documented, with a space after the semicolon and one at the end.
            string anhang = Path.Combine(Anwendung.GetAssemblyDirectoryName(), "mconfig.bin");
            // The space after the first semicolon must be trimmed and the trailing semicolon must
            // add no empty entry, so the two paths give exactly two attachments. The config file
            // only serves as a file that exists.
            using (var nachricht = SmtpMail.CreateMailMessage("versand@example.org", "anna@example.org", "", "", "Bericht", "x", false, anhang + "; " + anhang + ";"))
                Assert.Equal(2, nachricht.Attachments.Count);
        }

        [Fact]
        public void FehlendeOderFalscheKonfigurationUndAbgelehnterEmpfaengerGebenFalschMitText()
        {
            Assert.False(SmtpMail.VersucheLadenDerSmtpKonfiguration(out SmtpMail mail, out string info));
            Assert.Contains("nicht gefunden", info);
            // Written with an extra byte array argument, the file is present but cannot be loaded,
            // so the reason must say loading failed rather than not found.
            Musterdateien.SmtpKonfig(25, "x", new byte[7]);
            Assert.False(SmtpMail.VersucheLadenDerSmtpKonfiguration(out mail, out info));
            Assert.Contains("Fehler beim Laden", info);
            using (MiniSmtp server = new MiniSmtp())
            {
                Musterdateien.SmtpKonfig(server.Port, "x");
                Assert.True(SmtpMail.VersucheLadenDerSmtpKonfiguration(out mail, out info));
                // The server refuses this recipient, and SendHtml must return false with the SMTP
                // status name in the text instead of letting an exception escape.
                Assert.False(mail.SendHtml("versand@example.org", "abgelehnt@example.org", "Test", "<p>x</p>", out string fehler));
                Assert.Contains("MailboxUnavailable", fehler);
                // An invalid sender address is also turned into false, and the text starts with
                // the exception type name.
                Assert.False(mail.Send("kein Absender", "anna@example.org", "", "", "Test", "x", false, "", out fehler));
                Assert.StartsWith("FormatException", fehler);
            }
        }
    }
}
