namespace LANDETRO.Utils
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Xml;
    using Ganss.Xss;
    using StreamHelper;
    using ComTypes = System.Runtime.InteropServices.ComTypes;

    /// <summary>
    /// HTML scrubber for showing an e-mail's HTML in the browser. It keeps only known-safe tags,
    /// attributes, style properties and http/https links (so scripts, event handlers, script links
    /// and active content such as objects and frames go) and takes out besides what its settings
    /// file lists. Hands on to HtmlSanitizer.
    /// </summary>
    public class CHTMLScrubberClass
    {
        // Bytes 0x80-0xFF are carried through the parser as the characters U+F780-U+F7FF, so the
        // output keeps the e-mail's own bytes whatever its charset (see ScrubSpec).
        private const int RawByteBase = 0xF700;

        private HtmlSanitizer sanitizer;
        private int removed;

        /// <summary>
        /// Reads the settings file xmlFile: the space-separated lists of tags (removed with their
        /// content), attributes (a name ending in * stands for all names that begin so) and style
        /// properties to take out. iniFile, the site's registry-key file, is not read: the scrubber
        /// takes nothing from the registry. An unreadable settings file fails as a COMException.
        /// </summary>
        public void Config(string xmlFile, string iniFile)
        {
            XmlDocument settings = new XmlDocument();
            try
            {
                settings.Load(xmlFile);
            }
            catch (Exception ex)
            {
                throw new COMException("Cannot read the scrubber settings " + xmlFile + ": " + ex.Message, ex);
            }

            sanitizer = new HtmlSanitizer();
            Remove(sanitizer.AllowedTags, settings.SelectSingleNode("/scrubber/tags"));
            Remove(sanitizer.AllowedAttributes, settings.SelectSingleNode("/scrubber/attributes"));
            Remove(sanitizer.AllowedCssProperties, settings.SelectSingleNode("/scrubber/styles"));
            sanitizer.RemovingTag += (s, e) => removed++;
            sanitizer.RemovingAttribute += (s, e) => removed++;
            sanitizer.RemovingStyle += (s, e) => removed++;
        }

        private static void Remove(ISet<string> allowed, XmlNode list)
        {
            if (list == null)
                return;
            foreach (string name in list.InnerText.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                if (name.EndsWith("*"))
                    allowed.ExceptWith(allowed.Where(n => n.StartsWith(name.TrimEnd('*'), StringComparison.OrdinalIgnoreCase)).ToList());
                else
                    allowed.Remove(name);
            }
        }

        /// <summary>
        /// Scrubs the HTML read from input and writes the result to output; returns the number of
        /// tags, attributes and style properties taken out. spec is not used (the caller passes an
        /// empty string). The output holds the input's bytes outside ASCII unchanged, and writes the
        /// characters that came from character references beyond ASCII as numeric references.
        /// </summary>
        public int ScrubSpec(ComTypes.IStream input, ComTypes.IStream output, string spec)
        {
            if (sanitizer == null)
                throw new COMException("The scrubber is not configured.");

            MemoryStream html = new MemoryStream();
            new StreamOnIStream(input).CopyTo(html);
            byte[] bytes = html.ToArray();
            char[] chars = new char[bytes.Length];
            for (int i = 0; i < bytes.Length; i++)
                chars[i] = bytes[i] < 0x80 ? (char)bytes[i] : (char)(RawByteBase + bytes[i]);

            removed = 0;
            string clean = sanitizer.Sanitize(new string(chars));

            MemoryStream result = new MemoryStream();
            for (int i = 0; i < clean.Length; i++)
            {
                char c = clean[i];
                if (c < 0x80)
                {
                    result.WriteByte((byte)c);
                }
                else if (c >= RawByteBase + 0x80 && c <= RawByteBase + 0xFF)
                {
                    result.WriteByte((byte)(c - RawByteBase));
                }
                else
                {
                    int code = char.IsSurrogatePair(clean, i) ? char.ConvertToUtf32(clean[i], clean[++i]) : c;
                    byte[] reference = Encoding.ASCII.GetBytes("&#" + code + ";");
                    result.Write(reference, 0, reference.Length);
                }
            }
            new StreamOnIStream(output).Write(result.GetBuffer(), 0, (int)result.Length);
            return removed;
        }
    }
}
