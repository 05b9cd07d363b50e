using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;
using LANDETRO.MimeCOM;
using MEC.Quarantine.UI;
using StreamHelper;
using Xunit;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace MEC.Tests
{
    /// <summary>
    /// The quarantine's e-mail view: the MIME reading and the body's HTML scrubbing.
    /// </summary>
    public class MimeScrubTests
    {
        /// <summary>
        /// The HTML part follows the plain one inside multipart/alternative, so the last-part rule
        /// of Walk picks the HTML. The subject is an encoded-word in ISO-8859-1.
        /// </summary>
        private const string Multipart =
            "From: \"Ann Sender\" <ann@example.com>\r\nTo: bob@landetro.local\r\nCc: dora@landetro.local\r\n" +
            "Subject: =?iso-8859-1?Q?Caf=E9_offer?=\r\nMessage-ID: <1234@example.com>\r\nMIME-Version: 1.0\r\n" +
            "Content-Type: multipart/mixed; boundary=\"outer\"\r\n\r\n" +
            "--outer\r\nContent-Type: multipart/alternative; boundary=\"inner\"\r\n\r\n" +
            "--inner\r\nContent-Type: text/plain; charset=iso-8859-1\r\nContent-Transfer-Encoding: quoted-printable\r\n\r\nCaf=E9\r\n" +
            "--inner\r\nContent-Type: text/html; charset=iso-8859-1\r\nContent-Transfer-Encoding: quoted-printable\r\n\r\n<p>Caf=E9</p>\r\n" +
            "--inner--\r\n" +
            "--outer\r\nContent-Type: application/pdf; name=\"offer.pdf\"\r\nContent-Disposition: attachment; filename=\"offer.pdf\"\r\n" +
            "Content-Transfer-Encoding: base64\r\n\r\nJVBERi0xLjQK\r\n--outer--\r\n";

        /// <summary>
        /// Loads a message as SpamEmailViewPageManager.CreateMimeMessage does.
        /// </summary>
        private static IMimeEntity Load(string message, out IntPtr library, out string temp)
        {
            // A fresh folder per load, so the files counted belong to this library alone.
            temp = Path.Combine(Path.GetTempPath(), "mime-" + Guid.NewGuid().ToString("N"));
            Library.InitW(temp, out library);
            IMimeMessage mime = Library.CreateMimeMessage(library);
            mime.Load(new ManagedIStream(new MemoryStream(Encoding.ASCII.GetBytes(message))));
            return (IMimeEntity)mime;
        }

        /// <summary>
        /// Walks the parts as SpamEmailViewPageManager.ProcessEmail does: parts with a file name are
        /// attachments, the last other part is the body.
        /// </summary>
        private static void Walk(IMimeEntity entity, ref IMimeEntity body, List<string> attachments)
        {
            // Depth-first and in order, so a later body part overwrites an earlier one.
            if (entity.IsMultipart)
            {
                MimeEntityCollectionClass children = entity.Children;
                for (int i = 0; i < children.Length; i++)
                    Walk(children[i], ref body, attachments);
            }
            else if (string.IsNullOrEmpty(entity.FileName))
                body = entity;
            else
                attachments.Add(entity.FileName);
        }

        [Fact]
        public void MessageGivesHeadersHtmlBodyAndAttachmentsAndItsBodyOutlivesUninit()
        {
            IntPtr library;
            string temp;
            IMimeEntity message = Load(Multipart, out library, out temp);

            // "=?iso-8859-1?Q?Caf=E9_offer?=" decodes to "Café offer": =E9 is é and '_' a space.
            Assert.Equal("Caf\u00e9 offer", message.GetHeader("Subject")[0].Value);
            // The header is asked for as "CC" but written as "Cc", so the lookup ignores case.
            Assert.Equal("dora@landetro.local", message.GetHeader("CC")[0].Value);
            // An absent header still gives an array, its first element null.
            Assert.Null(message.GetHeader("Reply-To")[0]);

            IMimeEntity body = null;
            var attachments = new List<string>();
            Walk(message, ref body, attachments);
            Assert.Equal(new[] { "offer.pdf" }, attachments);
            Assert.Equal("text/html", body.ContentType);
            Assert.Equal("iso-8859-1", body.Charset);

            // The page keeps the body stream in the session and reads it in a later request.
            Stream data = new StreamOnIStream((ComTypes.IStream)body.GetData());
            // The library backs the body stream with a single temporary file.
            Assert.Single(Directory.GetFiles(temp));
            Library.Uninit(library);
            // Uninit removes that file, yet the stream read below still gives the whole body.
            Assert.Empty(Directory.GetFiles(temp));
            byte[] bytes = new byte[data.Length];
            // The position is reset before reading, so all bytes count from the start.
            data.Position = 0;
            Assert.Equal(bytes.Length, data.Read(bytes, 0, bytes.Length));
            // TrimEnd drops the CRLF that ends the part.
            Assert.Equal("<p>Caf\u00e9</p>", Encoding.GetEncoding("iso-8859-1").GetString(bytes).TrimEnd());
        }

        [Fact]
        public void SinglePartMessageIsItsOwnBody()
        {
            IntPtr library;
            string temp;
            IMimeEntity message = Load("Subject: hi\r\nContent-Type: text/plain; charset=utf-8\r\n" +
                "Content-Transfer-Encoding: base64\r\n\r\nSGVsbG8gd29ybGQ=\r\n", out library, out temp);

            Assert.False(message.IsMultipart);
            // A single part has no file name, so Walk takes it as the body.
            Assert.Null(message.FileName);
            Assert.Equal("text/plain", message.ContentType);
            Stream data = new StreamOnIStream((ComTypes.IStream)message.GetData());
            Assert.Equal("Hello world", new StreamReader(data).ReadToEnd());
            Library.Uninit(library);
        }

        [Theory]
        [InlineData(ScrubberMode.Normal, true)]
        [InlineData(ScrubberMode.NoImages, false)]
        public void ScrubberTakesOutActiveContentAndImagesOnlyInNoImagesMode(ScrubberMode mode, bool keepsImages)
        {
            // ScrubHelper finds the settings under the site's ~/settings.
            string site = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "MEC.Quarantine.UI", "site");
            // The fake hosting paths and HttpContext give ScrubHelper a site root to find
            // ~/settings in.
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(site) + "/");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("spamitemcontent.aspx", "", TextWriter.Null));
            byte[] html = Encoding.UTF8.GetBytes("<p onclick=\"steal()\">Caf\u00e9 &euro;<script>steal()</script>" +
                "<a href=\"javascript:steal()\">link</a><iframe src=\"http://x.example/\"></iframe><object data=\"x.swf\"></object>" +
                "<form action=\"http://x.example/\"><input name=\"password\"></form><img src=\"http://x.example/i.gif\">" +
                "<span style=\"background-image: url(http://x.example/b.gif)\">s</span></p>");
            var output = new MemoryStream();
            bool scrubbed;
            try
            {
                using (var scrubber = new ScrubHelper(mode))
                    Assert.True(scrubber.ScrubStream(new MemoryStream(html), output, out scrubbed));
            }
            finally
            {
                // Cleared even on failure, so no later test runs with this fake context.
                HttpContext.Current = null;
            }

            string clean = Encoding.UTF8.GetString(output.ToArray());
            Assert.True(scrubbed);
            // "steal" covers the onclick handler, the script and the javascript: link at once.
            foreach (string gone in new[] { "steal", "iframe", "object", "form", "password" })
                Assert.DoesNotContain(gone, clean);
            // The link keeps its text but loses its href.
            Assert.Contains("<a>link</a>", clean);
            // The e-mail's own bytes stay as they were; a character reference beyond ASCII becomes a numeric one.
            Assert.Contains("Caf\u00e9 &#8364;", clean);
            // The img source and the CSS url() go together, and only in NoImages mode.
            Assert.Equal(keepsImages, clean.Contains("i.gif"));
            Assert.Equal(keepsImages, clean.Contains("b.gif"));
        }
    }
}
