// Stand-in for the HttpMultipartParser package, written from this program's calls: MultipartFormDataParser(Stream), Files, Parameters, GetParameterValues, FilePart, ParameterPart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace HttpMultipartParser
{
    /// <summary>
    /// Only the part's name, file name and data are kept here, while the package's FilePart also
    /// carries the part's content type and content disposition, so a part's Content-Type header is
    /// read by nothing in this stub.
    /// </summary>
    public class FilePart
    {
        public FilePart(string name, string fileName, Stream data)
        {
            Name = name;
            FileName = fileName;
            Data = data;
        }

        public string Name { get; }
        public string FileName { get; }
        public Stream Data { get; }
    }

    public class ParameterPart
    {
        public ParameterPart(string name, string data)
        {
            Name = name;
            Data = data;
        }

        public string Name { get; }
        public string Data { get; }
    }

    public class MultipartFormDataParser
    {
        static readonly Encoding Utf8 = new UTF8Encoding(false);

        public List<FilePart> Files { get; } = new List<FilePart>();
        public List<ParameterPart> Parameters { get; } = new List<ParameterPart>();

        // The boundary is the body's first non-empty line (as the real package does without an explicit boundary).
        public MultipartFormDataParser(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            Parse(ms.ToArray());
        }

        public IEnumerable<string> GetParameterValues(string name)
        {
            return Parameters.Where(p => p.Name == name).Select(p => p.Data).ToList();
        }

        void Parse(byte[] body)
        {
            int pos = 0;
            string first;
            do
            {
                first = ReadLine(body, ref pos);
                if (first == null) return; // empty body
            } while (first.Trim().Length == 0);

            first = first.Trim();
            if (!first.StartsWith("--"))
                throw new InvalidDataException("Multipart body does not start with a boundary line.");
            // Line ending of the boundary line decides the delimiter (CRLF normally, bare LF tolerated).
            bool crlf = pos >= 2 && body[pos - 2] == '\r';
            byte[] delimiter = Utf8.GetBytes((crlf ? "\r\n" : "\n") + first);

            while (pos < body.Length)
            {
                // Part headers, up to the empty line.
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string line;
                while (!string.IsNullOrEmpty(line = ReadLine(body, ref pos)))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0)
                        headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
                if (line == null) break;

                int end = IndexOf(body, delimiter, pos);
                if (end < 0) throw new InvalidDataException("Multipart body ends without a closing boundary.");
                AddPart(headers, body, pos, end - pos);

                pos = end + delimiter.Length;
                if (pos + 1 < body.Length && body[pos] == '-' && body[pos + 1] == '-')
                    break; // closing boundary
                ReadLine(body, ref pos); // rest of the boundary line
            }
        }

        void AddPart(Dictionary<string, string> headers, byte[] body, int offset, int count)
        {
            headers.TryGetValue("Content-Disposition", out var disposition);
            var attrs = ParseDisposition(disposition ?? "");
            attrs.TryGetValue("name", out var name);

            string fileName = null;
            if (attrs.TryGetValue("filename*", out var extended))
                fileName = DecodeExtended(extended);
            else if (attrs.TryGetValue("filename", out var plain))
                fileName = plain;

            if (fileName != null)
            {
                var data = new MemoryStream(count);
                data.Write(body, offset, count);
                data.Position = 0;
                Files.Add(new FilePart(name, fileName, data));
            }
            else
            {
                Parameters.Add(new ParameterPart(name, Utf8.GetString(body, offset, count)));
            }
        }

        // form-data; name="a"; filename="b c.txt" -> {name: a, filename: b c.txt}
        static Dictionary<string, string> ParseDisposition(string value)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int i = 0;
            while (i < value.Length)
            {
                int semi = value.IndexOf(';', i);
                int eq = value.IndexOf('=', i);
                if (eq < 0 || (semi >= 0 && semi < eq))
                {
                    i = semi < 0 ? value.Length : semi + 1; // token without value, e.g. "form-data"
                    continue;
                }
                string key = value.Substring(i, eq - i).Trim();
                i = eq + 1;
                while (i < value.Length && value[i] == ' ') i++;
                var sb = new StringBuilder();
                if (i < value.Length && value[i] == '"')
                {
                    for (i++; i < value.Length && value[i] != '"'; i++)
                    {
                        if (value[i] == '\\' && i + 1 < value.Length && (value[i + 1] == '"' || value[i + 1] == '\\')) i++;
                        sb.Append(value[i]);
                    }
                    i++; // closing quote
                    int next = value.IndexOf(';', Math.Min(i, value.Length));
                    i = next < 0 ? value.Length : next + 1;
                }
                else
                {
                    int next = value.IndexOf(';', i);
                    sb.Append(value.Substring(i, (next < 0 ? value.Length : next) - i).Trim());
                    i = next < 0 ? value.Length : next + 1;
                }
                result[key] = sb.ToString();
            }
            return result;
        }

        // RFC 5987: UTF-8''na%C3%AFve.txt
        static string DecodeExtended(string value)
        {
            int q = value.IndexOf("''", StringComparison.Ordinal);
            if (q < 0) return value;
            Encoding enc;
            try { enc = Encoding.GetEncoding(value.Substring(0, q)); } catch (ArgumentException) { enc = Utf8; }
            var bytes = new List<byte>();
            string s = value.Substring(q + 2);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '%' && IsHex(s, i + 1))
                {
                    bytes.Add(Convert.ToByte(s.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else bytes.AddRange(Utf8.GetBytes(s[i].ToString()));
            }
            return enc.GetString(bytes.ToArray());
        }

        static bool IsHex(string s, int i) =>
            i + 1 < s.Length && Uri.IsHexDigit(s[i]) && Uri.IsHexDigit(s[i + 1]);

        // Reads a UTF-8 line up to LF (CR before it dropped); null at end of body.
        static string ReadLine(byte[] body, ref int pos)
        {
            int start = pos;
            if (pos >= body.Length) return null;
            int lf = Array.IndexOf(body, (byte)'\n', pos);
            int stop = lf < 0 ? body.Length : lf;
            pos = lf < 0 ? body.Length : lf + 1;
            int len = stop - start;
            if (len > 0 && body[stop - 1] == '\r') len--;
            return Utf8.GetString(body, start, len);
        }

        static int IndexOf(byte[] haystack, byte[] needle, int from)
        {
            for (int i = Array.IndexOf(haystack, needle[0], from); i >= 0 && i <= haystack.Length - needle.Length;
                 i = Array.IndexOf(haystack, needle[0], i + 1))
            {
                int j = 1;
                while (j < needle.Length && haystack[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }
}
