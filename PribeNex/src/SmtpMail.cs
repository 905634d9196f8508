/*
 * Sends plain or HTML mail through one SMTP client built at construction, and writes or reads that
 * client's settings in a binary file beside the assembly. The instance Send overloads build a
 * MailMessage from semicolon-separated address and attachment lists and pass it to the static
 * Send, which talks to the server. The message is always disposed afterwards, and failures come
 * back as false plus a text rather than as exceptions. The writer and both readers of the file
 * share one field order: host, port, TLS flag and sender address, then the encrypted password, key
 * and IV, each preceded by its length. A change to that order must be made in all three places,
 * and the stored sender address also serves as the login user name.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Security;

namespace PribeNex
{
    public class SmtpMail
    {
        /// <summary>
        /// Built once in the constructor and shared by every instance Send call.
        /// </summary>
        private readonly SmtpClient smtpClient;

        public SmtpMail(string host, int port, bool enableSsl, string userName, SecureString password)
        {
            // Unlike the Send methods, the constructor does not catch anything, so exceptions from
            // CreateSmtpClient reach the caller.
            smtpClient = CreateSmtpClient(host, port, enableSsl, userName, password);
        }

        public bool Send(string from, string to, string subject, string body, out string errorMessage)
        {
            // Plain-text shortcut with no CC, BCC or attachments; the empty strings make
            // CreateMailMessage skip those lists.
            return Send(from, to, string.Empty, string.Empty, subject, body, false, string.Empty, out errorMessage);
        }

        public bool SendHtml(string from, string to, string subject, string body, out string errorMessage)
        {
            // Same as the plain Send, except that isBodyHtml is true.
            return Send(from, to, string.Empty, string.Empty, subject, body, true, string.Empty, out errorMessage);
        }

        /// <summary>
        /// Errors thrown while building the message, such as a malformed address, also end as false
        /// with errorMessage filled. On success, errorMessage is the empty string set by the static
        /// Send.
        /// </summary>
        public bool Send(string from, string to, string cc, string bcc, string subject, string body, bool isBodyHtml, string files, out string errorMessage)
        {
            bool returnValue;
            // Starts as null so the dispose below does nothing when CreateMailMessage threw before
            // returning a message.
            MailMessage mail = null;

            try
            {
                mail = CreateMailMessage(from, to, cc, bcc, subject, body, isBodyHtml, files);
                returnValue = Send(mail, smtpClient, out errorMessage);
            }
            catch (Exception ex)
            {
                returnValue = false;
                // Errors from building the message include the stack trace, while errors reported
                // by the static Send include only the type and message.
                errorMessage = ex.GetType().Name + " occured:" + "\n" +
                                ex.Message + "\n" + ex.StackTrace;
            }
            // Runs on both the success and the failure path because the catch above does not
            // rethrow; disposing the message also disposes its attachments.
            mail?.Dispose();

            return returnValue;
        }


        /// <summary>
        /// Creates a SmtpClient with the specified information.
        /// </summary>
        /// <param name="host">Name of the host computer running an SMTP server (e.g. "smtp.gmail.com").</param>
        /// <param name="port">Port number on the host (e.g. 25, 587 or else).</param>
        /// <param name="enableSsl">The boolean value that specifies if an SSL encryption should be used.</param>
        /// <param name="userName">User name for authentication of the SMTP server. Should be left null or empty if the SMTP server does not require authentication.</param>
        /// <param name="password">Password for authentication of the SMTP server. Should be left null or empty if the SMTP server does not require authentication.</param>
        /// <returns>Returns a SmtpClient.</returns>
        public static SmtpClient CreateSmtpClient(string host, int port, bool enableSsl, string userName, SecureString password)
        {
            SmtpClient client;
            try
            {
                client = new SmtpClient
                {
                    Host = host,
                    Port = port,
                    EnableSsl = enableSsl,
                };
                // A non-empty user name switches to explicit credentials built from the
                // SecureString; otherwise the process's default credentials are used and the
                // password argument is ignored.
                if (!string.IsNullOrEmpty(userName))
                {
                    // Must come before Credentials is assigned, because setting
                    // UseDefaultCredentials replaces the Credentials property.
                    client.UseDefaultCredentials = false;
                    client.Credentials = new NetworkCredential(userName, password);
                }
                else
                {
                    client.UseDefaultCredentials = true;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return client;
        }


        /// <summary>
        /// Creates a MailMessage with the specified information.
        /// </summary>
        /// <param name="from">The email of the sender (only one email address).</param>
        /// <param name="to">The emails of the recipients seperated by semicolon.</param>
        /// <param name="cc">The emails of the recipients used to send a carbon copy seperated by semicolon.</param>
        /// <param name="bcc">The emails of the recipients used to send a blind carbon copy seperated by semicolon.</param>
        /// <param name="subject">The subject of the mail message (e.g. "The subject").</param>
        /// <param name="body">The body of the mail message (e.g. "The body"). Can also be a HTML document.</param>
        /// <param name="isBodyHtml">Boolean value to specify if the body is written in HTML.</param>
        /// <param name="files">The paths to the attachments seperated by semicolon (e.g. "path1; path2"). </param>
        /// <returns>Returns a MailMessage.</returns>
        public static MailMessage CreateMailMessage(string from, string to, string cc, string bcc, string subject, string body, bool isBodyHtml, string files)
        {
            MailMessage mail;
            try
            {
                // From must parse as a single address; an empty or malformed sender throws before
                // any recipient is added.
                mail = new MailMessage
                {
                    From = new MailAddress(from),
                    Subject = subject,
                    Body = body,
                    IsBodyHtml = isBodyHtml
                };
                if (!string.IsNullOrEmpty(to))
                {
                    // Pieces are passed to MailAddress without trimming or skipping blanks, so a
                    // trailing semicolon yields an empty piece that throws. The instance Send
                    // turns that into a false result.
                    foreach (string email in to.Split(';'))
                    {
                        mail.To.Add(new MailAddress(email));
                    }
                }
                if (!string.IsNullOrEmpty(cc))
                {
                    foreach (string email in cc.Split(';'))
                    {
                        mail.CC.Add(new MailAddress(email));
                    }
                }
                if (!string.IsNullOrEmpty(bcc))
                {
                    foreach (string email in bcc.Split(';'))
                    {
                        mail.Bcc.Add(new MailAddress(email));
                    }
                }
                if (!string.IsNullOrEmpty(files))
                {
                    foreach (string path in files.Split(';'))
                    {
                        // Attachment paths are trimmed and blank pieces are skipped, so "path1;
                        // path2;" yields exactly two attachments.
                        if (!string.IsNullOrWhiteSpace(path))
                            mail.Attachments.Add(new Attachment(path.Trim()));
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return mail;
        }


        /// <summary>
        /// Sends an email with the specified information.
        /// </summary>
        /// <param name="mail">The MailMessage containing the information about the mail.</param>
        /// <param name="smtp">The SmtpClient which contains the information about the SMTP server used to send the mail.</param>
        /// <param name="errorMessage">A message containing occured errors.</param>
        /// <returns>Returns a boolean value which specifies if the process was succesful or not. (Error handling)</returns>
        public static bool Send(MailMessage mail, SmtpClient smtp, out string errorMessage)
        {
            // Starts as success; each catch sets it to false, so true means smtp.Send returned
            // normally.
            bool returnValue = true;
            errorMessage = string.Empty;
            try
            {
                smtp.Send(mail);
            }
            catch (SmtpFailedRecipientsException errorException)
            {
                // Placed before the SmtpException handler because SmtpFailedRecipientsException
                // derives from it; in the reverse order this handler would never run.
                returnValue = false;
                errorMessage = "Recipients failed:";
                for (int i = 0; i < errorException.InnerExceptions.Length; i++)
                {
                    // Adds one line per rejected recipient, naming the status code, e.g.
                    // "\n<recipient> -> MailboxBusy".
                    errorMessage += "\n" + errorException.InnerExceptions[i].FailedRecipient + " -> " + Enum.GetName(typeof(SmtpStatusCode), errorException.InnerExceptions[i].StatusCode);
                }
            }
            catch (SmtpException ex)
            {
                returnValue = false;
                // Any other SMTP failure reports only the host and the status code name, not the
                // exception text.
                errorMessage = "Connection to SMTP host " + smtp.Host + " failed -> " + Enum.GetName(typeof(SmtpStatusCode), ex.StatusCode);
            }
            catch (Exception ex)
            {
                returnValue = false;
                errorMessage = ex.GetType().Name + " occured:" + "\n" +
                    ex.Message;
            }

            return returnValue;
        }


        /// <summary>
        /// Creates a extern konfigurations file.
        /// </summary>
        public static void ErzeugeSmtpKonfigDatei()
        {
            // File.Create replaces an existing file at this path.
            string pfadKonfigdatei = Path.Combine(Anwendung.GetAssemblyDirectoryName(), "mconfig.bin");

            // Werte, die gespeichert werden sollen
            string host = "smtp.mailhost.example";
            int port = 587;
            bool useTLS = true;
            string emailAdresse = "admin@mailhost.example";
            string klarTextPasswort = "<SMTP_PASSWORD>";

            // Schlüssel & IV generieren
            byte[] schluessel = AesVerschluesselung.GenerateKey();
            // A fresh key and IV are made on every call, so a file can only be read with the key
            // stored inside it.
            byte[] iv = AesVerschluesselung.GenerateIV();

            AesVerschluesselung aesClass = new AesVerschluesselung(schluessel, iv);

            // Passwort verschlüsseln
            byte[] verschluesseltesPasswort = aesClass.Verschluesseln(klarTextPasswort);

            // BinaryWriter writes each string with a length prefix and each int as four bytes,
            // which is exactly what ReadString and ReadInt32 expect when reading it back.
            using (BinaryWriter writer = new BinaryWriter(File.Create(pfadKonfigdatei)))
            {
                writer.Write(host);
                writer.Write(port);
                writer.Write(useTLS);
                writer.Write(emailAdresse);

                // Each byte array is preceded by its length so the reader knows how many bytes to
                // take before the next field.
                writer.Write(verschluesseltesPasswort.Length);
                writer.Write(verschluesseltesPasswort);

                writer.Write(schluessel.Length);
                writer.Write(schluessel);

                writer.Write(iv.Length);
                writer.Write(iv);
            }
        }


        /// <summary>
        /// Load extern konfigurations file.
        /// </summary>
        public static SmtpMail LadeAusKonfigDatei()
        {
            // Reads the fields in the writer's order. A missing or truncated file throws out of
            // this method; VersucheLadenDerSmtpKonfiguration is the wrapper that catches it.
            using (BinaryReader reader = new BinaryReader(File.OpenRead(Path.Combine(Anwendung.GetAssemblyDirectoryName(), "mconfig.bin"))))
            {
                string host = reader.ReadString();
                int port = reader.ReadInt32();
                bool useTLS = reader.ReadBoolean();
                string emailAdresse = reader.ReadString();

                int passwortLaenge = reader.ReadInt32();
                // ReadBytes returns fewer bytes than requested at the end of the stream instead of
                // throwing.
                byte[] verschluesseltesPasswort = reader.ReadBytes(passwortLaenge);

                int keyLaenge = reader.ReadInt32();
                byte[] key = reader.ReadBytes(keyLaenge);

                int ivLaenge = reader.ReadInt32();
                byte[] iv = reader.ReadBytes(ivLaenge);

                AesVerschluesselung aesClass = new AesVerschluesselung(key, iv);

                // Passwort entschlüsseln (als String)
                string klarTextPasswort = aesClass.Entschluesseln(verschluesseltesPasswort);

                // Jetzt SecureString aus klarTextPasswort machen
                SecureString secureStringPassword = new SecureString();
                // Copies the decrypted text character by character into the SecureString, then
                // makes it read-only.
                foreach (char c in klarTextPasswort)
                    secureStringPassword.AppendChar(c);
                secureStringPassword.MakeReadOnly();

                // The stored address is passed as userName, so a non-empty address always selects
                // explicit credentials in CreateSmtpClient.
                return new SmtpMail(host, port, useTLS, emailAdresse, secureStringPassword);
            }
        }
        /// <summary>
        /// Lädt die mconfig.bin-Datei und gibt das enthaltene Passwort im Klartext zurück.
        /// Nur für temporäres Debugging verwenden.
        /// </summary>
        public static string DebugHoleKlartextPasswort()
        {
            string configPath = Path.Combine(Anwendung.GetAssemblyDirectoryName(), "mconfig.bin");

            using (BinaryReader reader = new BinaryReader(File.OpenRead(configPath)))
            {
                // Felder überspringen bis zum Passwort
                reader.ReadString();  // Host
                // Host, port, TLS flag and address are read and discarded only to move the stream
                // to the password block.
                reader.ReadInt32();   // Port
                reader.ReadBoolean(); // TLS
                reader.ReadString();  // Email

                int passwortLaenge = reader.ReadInt32();
                byte[] verschluesseltesPasswort = reader.ReadBytes(passwortLaenge);

                int keyLaenge = reader.ReadInt32();
                byte[] key = reader.ReadBytes(keyLaenge);

                int ivLaenge = reader.ReadInt32();
                byte[] iv = reader.ReadBytes(ivLaenge);

                AesVerschluesselung aesClass = new AesVerschluesselung(key, iv);

                // Returns whatever Entschluesseln yields for the stored bytes, using the key and
                // IV from the same file.
                return aesClass.Entschluesseln(verschluesseltesPasswort);
            }
        }
        /// <summary>
        /// Wraps LadeAusKonfigDatei without throwing. A missing file gets its own message, and any
        /// load error becomes false with the exception message appended. infoText always starts
        /// with the path, and smtp stays null whenever false is returned.
        /// </summary>
        public static bool VersucheLadenDerSmtpKonfiguration(out SmtpMail smtp, out string infoText)
        {
            string configPath = Path.Combine(Anwendung.GetAssemblyDirectoryName(), "mconfig.bin");
            infoText = $"Pfad: {configPath}";
            smtp = null;

            if (!File.Exists(configPath))
            {
                infoText += "\n❌ Datei mconfig.bin wurde nicht gefunden.";
                return false;
            }

            try
            {
                smtp = SmtpMail.LadeAusKonfigDatei();
                infoText += "\n✅ Konfiguration erfolgreich geladen.";
                return true;
            }
            catch (Exception ex)
            {
                infoText += $"\n❌ Fehler beim Laden: {ex.Message}";
                return false;
            }
        }
    }
}
