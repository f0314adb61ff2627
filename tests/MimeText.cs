using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Telvovio.Support.Mail.Tests
{
    /// <summary>Reads generated MIME text in the tests, independently of the library's decoder.</summary>
    internal static class MimeText
    {
        public static (string Headers, string Body) SplitHead(string mime)
        {
            int i = mime.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            return (mime.Substring(0, i), mime.Substring(i + 4));
        }

        /// <summary>A header's value with its folded lines joined.</summary>
        public static string Header(string headers, string name)
        {
            var m = Regex.Match(headers, "^" + Regex.Escape(name) + @":[ \t]*([^\r\n]*(?:\r\n[ \t][^\r\n]*)*)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            return m.Success ? Regex.Replace(m.Groups[1].Value, @"\r\n[ \t]", " ") : null;
        }

        public static string Parameter(string headerValue, string name)
        {
            var m = Regex.Match(headerValue, name + "=\"?([^\";]*)\"?", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>The parts between the boundaries; asserts that the end boundary closes the body.</summary>
        public static List<string> Parts(string body, string boundary)
        {
            string end = "--" + boundary + "--";
            Xunit.Assert.EndsWith(end, body.TrimEnd());
            var parts = body.Substring(0, body.LastIndexOf(end, StringComparison.Ordinal))
                .Split("--" + boundary + "\r\n").Skip(1).ToList();
            return parts;
        }

        /// <summary>The text of a base64 part, decoded in the charset that its header names.</summary>
        public static string Text(string part)
        {
            var (headers, body) = SplitHead(part);
            string charset = Parameter(Header(headers, "Content-Type"), "charset");
            Xunit.Assert.Equal("base64", Header(headers, "Content-Transfer-Encoding"));
            return Encoding.GetEncoding(charset).GetString(Convert.FromBase64String(body.Trim()));
        }
    }
}
