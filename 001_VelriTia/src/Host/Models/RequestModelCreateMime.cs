/*
 * Turns request fields into a MimeKit message. The address properties parse the sender, to, from,
 * bcc and cc values. The remaining properties read date, subject, message, importance, priority,
 * free-form headers and numbered attachments. GenerateMime requires subject and message and copies
 * only the values that are present. The HTML body comes first in a multipart/mixed, followed by
 * each attachment.
 */
using MimeKit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace VelriTia.Host.Models
{
    public class RequestModelCreateMime : RequestModel
    {
        MailboxAddress sender;
        IEnumerable<InternetAddress> to;
        IEnumerable<InternetAddress> from;
        IEnumerable<InternetAddress> bcc;
        IEnumerable<InternetAddress> cc;

        public RequestModelCreateMime(HttpListenerRequest req) : base(req, false)
        {

        }

        public MailboxAddress Sender
        {
            get
            {
                // Only a non-empty sender is cached; when it is missing, every read queries the
                // request again and returns null.
                if (sender == null)
                {
                    var senderStr = GetValue("sender");
                    if (!string.IsNullOrEmpty(senderStr))
                    {
                        sender = MailboxAddress.Parse(senderStr);
                    }
                }
                return sender;
            }
        }

        /// <summary>
        /// The cached value is a deferred query, so InternetAddress.Parse runs on every
        /// enumeration; in GenerateMime both Any() and AddRange parse each address.
        /// </summary>
        public IEnumerable<InternetAddress> To => to ?? (to = GetValues("to")?.Select(x => InternetAddress.Parse(x)));
        public IEnumerable<InternetAddress> From => from ?? (from = GetValues("from")?.Select(x => InternetAddress.Parse(x)));
        public IEnumerable<InternetAddress> Bcc => bcc ?? (bcc = GetValues("bcc")?.Select(x => InternetAddress.Parse(x)));
        public IEnumerable<InternetAddress> Cc => cc ?? (cc = GetValues("cc")?.Select(x => InternetAddress.Parse(x)));
        public DateTimeOffset Date
        {
            get
            {
                // A missing or blank date falls back to the current time, and so does an
                // unparseable one, so Date never throws.
                if (string.IsNullOrWhiteSpace(GetValue("date")))
                    return DateTimeOffset.Now;

                var d = DateTimeOffset.Now;
                return DateTimeOffset.TryParse(GetValue("date"), out d) ? d : DateTimeOffset.Now;
            }
        }

        public string Subject => GetValue("subject");
        public string Message => GetValue("message");

        public MessageImportance? Importance
        {
            get
            {
                var str = GetValue("importance");
                // Null leaves the message's own importance untouched, while an unrecognised name
                // gives Normal; the parse is case-sensitive.
                if (string.IsNullOrWhiteSpace(str)) return null;

                MessageImportance val = MessageImportance.Normal;
                return Enum.TryParse<MessageImportance>(str, out val) ? val : MessageImportance.Normal;
            }
        }

        public MessagePriority? Priority
        {
            get
            {
                var str = GetValue("priority");
                // Same rules as Importance: absent gives null, an unknown value gives Normal.
                if (string.IsNullOrWhiteSpace(str)) return null;

                MessagePriority val = MessagePriority.Normal;
                return Enum.TryParse<MessagePriority>(str, out val) ? val : MessagePriority.Normal;
            }
        }

        public IEnumerable<Header> Headers => GetValues("headers")?.Select(x =>
        {
            // Splits only at the first colon, so a value of X-Id: a:b yields the name X-Id and the
            // value " a:b"; a line with no colon throws when enumerated.
            var kv = x.Split(new[] { ':' }, 2);
            if (kv.Length < 2) throw new ArgumentException("Invalid header.");
            return new Header(kv[0], kv[1]);
        });

        public IEnumerable<MimePart> Attachments
        {
            get
            {
                var cnt = 0;
                // A missing or non-numeric attachment-count gives no attachments; with a count of
                // 2, attachment0-* and attachment1-* are read.
                if (!int.TryParse(GetValue("attachment-count"), out cnt)) return new MimePart[] { };

                List<MimePart> lst = new List<MimePart>();
                for (int i = 0; i < cnt; i++)
                {
                    var mimieType = GetValue($"attachment{i}-contenttype");
                    var name = GetValue($"attachment{i}-filename");

                    byte[] content = null;
                    // Base64 is tried first. Any failure, including a missing value, makes the
                    // same string count as a file path, and a null or absent path raises the
                    // ArgumentException.
                    try
                    {
                        content = Convert.FromBase64String(GetValue($"attachment{i}-content"));
                    }
                    catch
                    {
                        var filePath = GetValue($"attachment{i}-content");
                        if (!File.Exists(filePath))
                            throw new ArgumentException(string.Format("{0}. eklenti verisi geçersiz. ´attachment{1}-content` değeri geçerli bir Base64 string ve mevcut bir dosya yolu olmalıdır.", i, i));

                        content = File.ReadAllBytes(filePath);
                    }

                    MimePart mimePart = new MimePart(mimieType)
                    {
                        Content = new MimeContent(new MemoryStream(content), ContentEncoding.Default),
                        ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                        ContentTransferEncoding = ContentEncoding.Base64,
                        FileName = name
                    };
                    // Content-Length records the decoded byte count, not the size after Base64
                    // transfer encoding.
                    mimePart.Headers.Add(HeaderId.ContentLength, content.Length.ToString());

                    lst.Add(mimePart);
                }

                return lst;
            }
        }

        public virtual MimeMessage GenerateMime()
        {
            // Only null is rejected, so an empty subject or message is accepted; WebServer reports
            // the ArgumentNullException as an argument error.
            if (Subject == null)
                throw new ArgumentNullException("subject");
            if (Message == null)
                throw new ArgumentNullException("message");

            MimeMessage msg = new MimeMessage();
            if (From != null && From.Any())
                msg.From.AddRange(From);
            if (To != null && To.Any())
                msg.To.AddRange(To);
            msg.Subject = Subject;
            msg.Sender = Sender;
            if (Bcc != null && Bcc.Any())
                msg.Bcc.AddRange(Bcc);
            if (Cc != null && Cc.Any())
                msg.Cc.AddRange(Cc);
            msg.Date = Date;
            if (Importance.HasValue)
                msg.Importance = Importance.Value;
            if (Priority.HasValue)
                msg.Priority = Priority.Value;
            // Custom headers are added after the standard fields, so they are appended rather than
            // replacing them.
            Headers?.ToList().ForEach(x => msg.Headers.Add(x));

            TextPart body = new TextPart("html")
            {
                Text = Message
            };

            // The body is always multipart/mixed, even with no attachments, and the HTML part is
            // always first.
            var multipart = new Multipart("mixed");
            multipart.Add(body);
            foreach (var item in this.Attachments)
            {
                multipart.Add(item);
            }

            msg.Body = multipart;
            return msg;
        }
    }
}
