/*
 * Tests Webseitentext.Lies against an HttpListener on a loopback port. A background thread serves
 * a fixed answer for each path. The class also checks the Anmeldeseite rule that decides when a
 * redirect target counts as a login page. Each test gets its own listener from the constructor.
 * Dispose closes it, which makes the waiting GetContext throw and ends the serving loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PribeNex;
using Xunit;

namespace WelraNo.Tests.PribeNex
{
    /// <summary>Webseitentext against a small web server on 127.0.0.1 that the test runs.</summary>
    public class WebseitentextTests : IDisposable
    {
        readonly HttpListener server = new HttpListener();
        readonly string adresse;

        public WebseitentextTests()
        {
            // Binding to port 0 lets the system pick a free port, whose number then builds the
            // listener prefix.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            adresse = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            server.Prefixes.Add(adresse);
            server.Start();
            // A background thread, so a blocked GetContext does not keep the test process alive.
            new Thread(Bedienen) { IsBackground = true }.Start();
        }

        void Bedienen()
        {
            while (server.IsListening)
            {
                HttpListenerContext k;
                // After Dispose closes the listener, GetContext throws and the thread returns
                // here.
                try { k = server.GetContext(); } catch (Exception) { return; }
                byte[] inhalt = new byte[0];
                switch (k.Request.Url.AbsolutePath)
                {
                    case "/tarife":
                        // No charset in the header; the page names Latin-1 itself.
                        k.Response.ContentType = "text/html";
                        // Code page 28591 is ISO-8859-1, matching the meta tag, so ü and ß decode
                        // correctly only if the page's own charset is honoured. The style, script,
                        // nav, comment and repeated paragraph are absent from the expected text.
                        inhalt = Encoding.GetEncoding(28591).GetBytes("<html><head><meta charset=\"iso-8859-1\"><title>Preise &amp; Grüße</title>"
                            + "<style>p{}</style><script>var geheim = 1;</script></head><body><nav>Start | Hilfe</nav><h1>Tarife</h1><!-- alt -->"
                            + "<p>Alle Preise in Euro.</p><p>Alle Preise in Euro.</p><table><tr><td>Basis</td><td>3,99</td></tr></table></body></html>");
                        break;
                    // A redirect to a login path carrying a return parameter, which Lies must
                    // report as a reason instead of returning the form's text.
                    case "/konto": k.Response.StatusCode = 302; k.Response.RedirectLocation = "/anmelden?next=%2Fkonto"; break;
                    case "/brief":
                        k.Response.ContentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                        inhalt = Musterdateien.Docx();
                        break;
                    case "/daten": k.Response.ContentType = "application/octet-stream"; inhalt = new byte[] { 1, 2 }; break;
                    case "/anmelden": k.Response.ContentType = "text/html"; inhalt = Encoding.ASCII.GetBytes("<form>Passwort</form>"); break;
                    default: k.Response.StatusCode = 404; break;
                }
                // Every branch ends here, so 302 and 404 answers also get their possibly empty
                // body written and the response closed.
                k.Response.OutputStream.Write(inhalt, 0, inhalt.Length);
                k.Response.Close();
            }
        }

        public void Dispose() { server.Close(); }

        string Lies(string pfad, out string grund) { return Webseitentext.Lies(adresse + pfad, CancellationToken.None, out grund); }

        [Fact]
        public void SeiteGibtTitelUndSichtbarenTextOhneSkriptKopfUndNavigation()
        {
            // Expected: the title with its entity decoded, the heading, the repeated paragraph
            // only once, and the table cells joined by a space, all separated by \n. The reason
            // stays null on success.
            Assert.Equal("Preise & Grüße\nTarife\nAlle Preise in Euro.\nBasis 3,99", Lies("tarife", out string grund));
            Assert.Null(grund);
            // A Word document identified by its content type is read as text as well.
            Assert.StartsWith("Die Rechnung ist bis zum Monatsende", Lies("brief", out grund));
        }

        [Fact]
        public void AnmeldungFehlerUndFremderInhaltGebenNullMitGrund()
        {
            // The 302 yields no text, and the reason names the target's host and path.
            Assert.Null(Lies("konto", out string grund));
            Assert.Contains("weitergeleitet zu 127.0.0.1/anmelden", grund);
            Assert.Null(Lies("fehlt", out grund));
            Assert.Contains("(404)", grund);
            // A content type with no reader gives null, and the reason names the type.
            Assert.Null(Lies("daten", out grund));
            Assert.Contains("keinen Textleser (application/octet-stream)", grund);
            // A non-web scheme is refused with its own reason.
            Assert.Null(Webseitentext.Lies("file:///etc/passwd", CancellationToken.None, out grund));
            Assert.StartsWith("Keine Webadresse", grund);
        }

        [Fact]
        public void AnmeldeseiteZaehltNurAnmeldehostOderPfadMitRuecksprung()
        {
            // Returns host plus path of the target when the redirect counts as a login page,
            // otherwise null.
            Func<string, string, string> seite = (a, b) => Webseitentext.Anmeldeseite(new Uri(a), new Uri(b));
            // Targets on login. and sso. hosts count, and the result drops the query.
            Assert.Equal("login.bank.example/", seite("https://bank.example/konto", "https://login.bank.example/?x=1"));
            Assert.Equal("sso.example/saml/start", seite("https://bank.example/konto", "https://sso.example/saml/start"));
            Assert.Null(seite("https://bank.example/konto", "https://www.bank.example/konto"));
            Assert.Null(seite("https://bank.example/konto", "https://bank.example/login"));
            // With a returnUrl pointing back, the same-host login path counts. A target that
            // differs only in the case of the host is the same page.
            Assert.Equal("bank.example/login", seite("https://bank.example/konto", "https://bank.example/login?returnUrl=%2Fkonto"));
            Assert.Null(seite("https://bank.example/login?next=1", "https://BANK.example/login?next=1"));
        }
    }
}
