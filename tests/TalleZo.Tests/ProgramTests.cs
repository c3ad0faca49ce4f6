/*
 * Tests the program-wide behaviour of the running server. It covers the root inspection answer,
 * the single-listener rule on port 443 and the window's status label. It also covers CORS answers
 * for the local origin and for a foreign one, directory listing, per-file SHA-256 digests and MIME
 * message building. Most tests post through the shared fixture. The CORS tests build raw requests
 * so they can send OPTIONS and an Origin header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MimeKit;
using TalleZo.Tests.Support;
using Xunit;

namespace TalleZo.Tests
{
    [Collection("server")]
    public class ProgramTests
    {
        private readonly SigningServer server;
        public ProgramTests(SigningServer server) { this.server = server; }

        [Fact]
        public void InspectionAnswersTheVersion()
        {
            // Null fields post a body holding only the closing boundary.
            var json = server.Post("", null).Json;
            Assert.Equal(0, json["Code"]);
            Assert.Equal("1.0.0.0", json["Version"]["text"]);
            // Adding the dil query parameter still gives Code 0.
            Assert.Equal(0, server.Post("?dil=tr", null).Json["Code"]);
        }

        [Fact]
        public void ASecondServerOnTheSamePortFailsToStart()
        {
            // The fixture's server already listens on 443, so building another listener there
            // throws.
            Assert.ThrowsAny<System.Net.HttpListenerException>(() => new VelriTia.Host.WebServer(443, new[] { new VelriTia.Host.Route("", r => null) }));
        }

        [Fact]
        public void WindowReportsTheServerRunning()
        {
            Assert.True(server.Context.IsWebServerRunning);
            // The label is read from the form's direct Controls only.
            Assert.Contains("İmza sunucusu çalışıyor.", server.Context.ImzalayiciForm.Controls.OfType<System.Windows.Forms.Label>().Select(x => x.Text));
        }

        private static System.Net.HttpWebResponse Send(string method, string origin)
        {
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("https://127.0.0.1/terminals");
            // The request goes to the loopback address, while the Host header names the site the
            // server answers for.
            request.Host = "localsigner.example";
            request.Method = method;
            request.Headers.Add("Access-Control-Request-Method", "POST");
            request.Headers.Add("Origin", origin);
            request.Timeout = 10000;
            request.KeepAlive = false;
            if (method == "POST")
                request.ContentLength = 0;
            try
            {
                return (System.Net.HttpWebResponse)request.GetResponse();
            }
            catch (System.Net.WebException ex) when (ex.Response != null)
            {
                return (System.Net.HttpWebResponse)ex.Response;
            }
        }

        [Fact]
        public void PreflightIsAnswered()
        {
            using (var response = Send("OPTIONS", "http://localhost:8080"))
            {
                // A preflight from the local origin gets 204 with that origin echoed back, not a
                // wildcard.
                Assert.Equal(204, (int)response.StatusCode);
                Assert.Equal("*", response.Headers["Access-Control-Allow-Headers"]);
                Assert.Equal("http://localhost:8080", response.Headers["Access-Control-Allow-Origin"]);
            }
        }

        [Fact]
        public void AnotherSiteWithoutAReferrerIsNeitherServedNorAllowedToRead()
        {
            // The foreign origin without a Referer gets 403 for both the preflight and the POST,
            // and no allow-origin header.
            foreach (var method in new[] { "OPTIONS", "POST" })
                using (var response = Send(method, "https://other.example"))
                {
                    Assert.Equal(403, (int)response.StatusCode);
                    Assert.Null(response.Headers["Access-Control-Allow-Origin"]);
                }
        }

        [Fact]
        public void SubDirectoriesListsTheFoldersOfADirectory()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            dir.CreateSubdirectory("a");
            dir.CreateSubdirectory("b");
            // The answer carries the directory itself under "current" and its children under
            // "directories".
            var json = server.Post("filesystem/subdirectories", new Dictionary<string, string> { ["directory"] = dir.FullName }).Json;
            Assert.Equal(dir.FullName, json["current"]["FullName"]);
            // Sorting makes the check independent of the order in which the listing returns the
            // folders.
            Assert.Equal(new[] { "a", "b" }, ((object[])json["directories"]).Select(x => (string)((dynamic)x)["Name"]).OrderBy(x => x).ToArray());
        }

        [Fact]
        public void FileDigestGivesTheSha256OfEachFile()
        {
            var one = Encoding.UTF8.GetBytes("birinci dosya");
            var two = new byte[] { 0, 1, 2, 255 };
            // Keys are "field|filename", so the answer keeps the file name; two.bin is the second
            // entry.
            var json = server.Post("getfiledigest", null, new Dictionary<string, byte[]> { ["f1|one.txt"] = one, ["f2|two.bin"] = two }).Json;
            Assert.Equal(0, json["Code"]);
            var data = (object[])json["Data"];
            // Digests are Base64 SHA-256 of the raw bytes, and Data keeps the upload order.
            Assert.Equal(Convert.ToBase64String(SHA256.Create().ComputeHash(one)), ((dynamic)data[0])["Digest"]);
            Assert.Equal(Convert.ToBase64String(SHA256.Create().ComputeHash(two)), ((dynamic)data[1])["Digest"]);
            Assert.Equal("two.bin", ((dynamic)data[1])["Name"]);
        }

        [Fact]
        public void FileDigestWithoutAFileIsRefused()
        {
            // A field without a file is answered with Code 400 in the JSON.
            Assert.Equal(400, server.Post("getfiledigest", new Dictionary<string, string> { ["x"] = "y" }).Json["Code"]);
        }

        [Fact]
        public void CreateMimeBuildsTheMessage()
        {
            var fields = new Dictionary<string, string>
            {
                ["subject"] = "Konu",
                ["message"] = "<p>Merhaba</p>",
                ["attachment-count"] = "1",
                ["attachment0-contenttype"] = "text/plain",
                ["attachment0-filename"] = "ek.txt",
                ["attachment0-content"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("ek içeriği")),
            };
            // The repeated "to" and "headers" fields go out as separate parts. The header value
            // "X-Saat:12:30" is split at its first colon into name X-Saat and value 12:30.
            var response = server.Post("mime/createmime", fields, null, null, ("to", "a@example.com"), ("to", "b@example.com"), ("headers", "X-Saat:12:30"));
            var message = MimeMessage.Load(new MemoryStream(response.Body));
            Assert.Equal("Konu", message.Subject);
            Assert.Equal("12:30", message.Headers["X-Saat"]);
            Assert.Equal(new[] { "a@example.com", "b@example.com" }, message.To.Mailboxes.Select(x => x.Address).ToArray());
            var attachment = message.Attachments.OfType<MimePart>().Single();
            Assert.Equal("ek.txt", attachment.FileName);
            using (var ms = new MemoryStream())
            {
                attachment.Content.DecodeTo(ms);
                Assert.Equal("ek içeriği", Encoding.UTF8.GetString(ms.ToArray()));
            }
            Assert.Contains("Merhaba", message.HtmlBody);
        }

        [Fact]
        public void CreateMimeWithoutASubjectAnswersTheError()
        {
            var json = server.Post("mime/createmime", new Dictionary<string, string> { ["message"] = "m" }).Json;
            Assert.Equal(2, json["Status"]);
            // A missing subject gives Status 2, and the message names the field.
            Assert.Contains("subject", (string)json["message"]);
        }

        [Fact]
        public void ARequestFromAnotherSiteWithoutALicenceIsRefused()
        {
            // With a foreign Referer the request is answered with HTTP 500 and Status 1.
            var response = server.Post("terminals", null, referer: "https://other.example/page");
            Assert.Equal(500, response.Status);
            Assert.Equal(1, response.Json["Status"]);
        }
    }
}
