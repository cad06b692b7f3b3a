using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using App.Text;

namespace Aircraft.CabinSound {
    /// <summary>
    ///   Reads and writes this program's entry in a SimConnect XML document, keeping the file's
    ///   encoding and byte order mark and leaving the other entries as they are.
    /// </summary>
    public static class RouteStep {
        public const string THIS = "Global Crew";

        public const string ARG = "--with-sim";

        const string INSERTION = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n"
                                 + "<SimBase.Document Type=\"SimConnect\" version=\"1,0\">\n"
                                 + "    <Descr>SimConnect</Descr>\n"
                                 + "    <Filename>SimConnect.xml</Filename>\n"
                                 + "    <Disabled>False</Disabled>\n"
                                 + "</SimBase.Document>";

        /// <summary>
        /// Splits raw file bytes into text, the encoding to write back with, and whether a byte
        /// order mark was present, so that encode can reproduce the same bytes.
        /// </summary>
        public static (string xml, Encoding encoding, bool preamble) decode(byte[] raw) {
            //    Encoding.CodePages
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // A UTF-8 byte order mark is stripped from the text, and the returned encoding emits
            // it again.
            if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF)
                return (Encoding.UTF8.GetString(raw, 3, raw.Length - 3), new UTF8Encoding(true), true);
            // FF FE marks UTF-16 little-endian; its two mark bytes are skipped.
            if (raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE)
                return (Encoding.Unicode.GetString(raw, 2, raw.Length - 2), Encoding.Unicode, true);
            const int PEEK = 200;
            // With no byte order mark, the declared encoding is read from the first 200 bytes as
            // ASCII; only names made of word characters, dots and hyphens match.
            Match enc = Regex.Match(Encoding.ASCII.GetString(raw, 0, Math.Min(raw.Length, PEEK)), @"encoding\s*=\s*[""']([\w.-]+)[""']",
                                    RegexOptions.IgnoreCase);
            Encoding encoding = new UTF8Encoding(false);
            if (enc.Success)
                try {
                    // An unknown encoding name throws ArgumentException and leaves the UTF-8
                    // default. Code-page names resolve only because the provider was registered
                    // above.
                    encoding = Encoding.GetEncoding(enc.Groups[1].Value);
                } catch (ArgumentException) {
                }
            // Replaces a UTF-8 instance that carries a preamble, so the returned encoding matches
            // the false flag.
            if (encoding is UTF8Encoding)
                encoding = new UTF8Encoding(false);
            return (encoding.GetString(raw), encoding, false);
        }

        /// <summary>
        /// GetBytes never writes a preamble, so the mark is added only when decode found one. For a
        /// UTF-8 file with a mark, the output is EF BB BF followed by the body.
        /// </summary>
        public static byte[] encode(string xml, Encoding encoding, bool preamble) {
            byte[] raw = encoding.GetBytes(xml);
            if (!preamble)
                return raw;
            return encoding.GetPreamble().Concat(raw).ToArray();
        }

        /// <summary>
        /// True for an empty value, a value with the first prefix, or either of two prefixes
        /// followed by number, ignoring case.
        /// </summary>
        public static bool is_placeholder_name(string value, int number) {
            if (string.IsNullOrEmpty(value))
                return true;
            if (value.StartsWith(StringTable.pN(), StringComparison.OrdinalIgnoreCase))
                return true;
            if (!value.Equals(StringTable.pn() + number, StringComparison.OrdinalIgnoreCase))
                return value.Equals(StringTable.pO() + number, StringComparison.OrdinalIgnoreCase);
            return true;
        }

        static XDocument parse(string xml) {
            // Blank input is replaced by a stock document. Whitespace is preserved so that
            // untouched entries keep their layout on write.
            return XDocument.Parse(string.IsNullOrWhiteSpace(xml) ? StringTable.po() : xml, LoadOptions.PreserveWhitespace);
        }

        /// <summary>
        /// Selects entries whose name child equals this program's name; an entry without that child
        /// never matches.
        /// </summary>
        static IEnumerable<XElement> ours(XDocument doc) {
            return doc.Root.Elements(StringTable.pP())
                      .Where(e => (string)e.Element(StringTable.pq()) == StringTable.pR());
        }

        public static bool has_active_entry(string xml) {
            if (string.IsNullOrWhiteSpace(xml))
                return false;
            try {
                // An entry counts as active unless its flag equals tD ignoring case, so a missing
                // flag counts as active. Malformed XML yields false rather than throwing.
                return ours(parse(xml)).Any(e => !string.Equals((string)e.Element(StringTable.pr()), StringTable.tD(),
                                                                StringComparison.OrdinalIgnoreCase));
            } catch (XmlException) {
                return false;
            }
        }

        public static string find_entry_path(string xml) {
            if (string.IsNullOrWhiteSpace(xml))
                return null;
            try {
                XElement c = ours(parse(xml)).FirstOrDefault(e => !string.Equals((string)e.Element(StringTable.pr()), StringTable.tD(),
                                                                                  StringComparison.OrdinalIgnoreCase));
                return c == null
                       ? null
                       : ((string)c.Element(StringTable.pp()) ?? StringTable.LoadString124()).Trim();
            } catch (XmlException) {
                return null;
            }
        }

        /// <summary>
        /// Order matters: a null path means no entry, and an absent or unsupported promised version
        /// never reports foreign. Quotes and slashes are normalised, so "C:/a/b.exe" in quotes
        /// equals C:\a\b.exe.
        /// </summary>
        public static bool is_foreign(string dpath, string here, bool preset, Version registry, Version promised) {
            if (dpath == null)
                return false;
            if (promised == null || !supported(promised))
                return false;
            if (string.IsNullOrWhiteSpace(dpath))
                return true;
            string path = dpath.Trim().Trim('"').Replace('/', '\\');
            string me = here.Trim().Replace('/', '\\');
            if (string.Equals(path, me, StringComparison.OrdinalIgnoreCase))
                return false;
            if (!preset)
                return true;
            if (registry == null)
                return false;
            return !supported(registry) || registry < promised;
        }

        public static bool supported(Version x) {
            return x.Revision >= 1;
        }

        public static string install_or_update(string xml, string path) {
            XDocument doc = parse(xml);
            // All existing entries are removed first, so exactly one remains afterwards.
            foreach (XElement entry in ours(doc).ToList())
                remove(entry);
            XElement interject = new XElement(StringTable.pP(), "\n\t\t", new XElement(StringTable.pq(), StringTable.pR()), "\n\t\t",
                                              new XElement(StringTable.pr(), StringTable.pS()), "\n\t\t",
                                              new XElement(StringTable.pp(), path), "\n\t\t",
                                              new XElement(StringTable.ps(), StringTable.pT()), "\n\t");
            // Inserting before the trailing whitespace keeps the root's closing tag on its own
            // indented line.
            if (doc.Root.Nodes().LastOrDefault() is XText trail)
                trail.AddBeforeSelf("\n\t", interject);
            else
                doc.Root.Add("\n\t", interject, "\n");
            return serialize(doc);
        }

        public static string remove_ours(string xml) {
            XDocument doc = parse(xml);
            foreach (XElement entry in ours(doc).ToList())
                remove(entry);
            return serialize(doc);
        }

        static void remove(XElement entry) {
            // Drops the indentation before the entry too, so repeated install and removal leaves
            // no blank lines behind.
            if (entry.PreviousNode is XText or && string.IsNullOrWhiteSpace(or.Value))
                or.Remove();
            entry.Remove();
        }

        static string serialize(XDocument doc) {
            // XDocument.ToString omits the declaration, so it is written by hand, defaulting to
            // UTF-8 when absent.
            StringBuilder flat = new StringBuilder(doc.Declaration?.ToString() ?? """<?xml version="1.0" encoding="utf-8"?>""");
            foreach (XNode node in doc.Nodes())
                if (node is not XText)
                    flat.Append('\n').Append(node.ToString(SaveOptions.DisableFormatting));
            return flat.ToString();
        }
    }
}
