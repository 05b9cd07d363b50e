using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// A report template: a folder under Data/Templates of the product folder (setting
    /// ProductPath) holding its subject (subject.txt), text body (body.txt), HTML body
    /// (body.html) and the images the HTML body shows (every other file).
    /// </summary>
    [Serializable]
    public class TemplateObj
    {
        public TemplateObj(string templateId)
        {
            Name = templateId;
            string folder = Path.Combine(TemplatesFolder, templateId);
            SubjectFilePath = Path.Combine(folder, "subject.txt");
            TextFilePath = Path.Combine(folder, "body.txt");
            HtmlFilePath = Path.Combine(folder, "body.html");
            Subject = File.Exists(SubjectFilePath) ? File.ReadAllText(SubjectFilePath) : null;
            Text = File.Exists(TextFilePath) ? File.ReadAllText(TextFilePath) : null;
            HTML = File.Exists(HtmlFilePath) ? File.ReadAllText(HtmlFilePath) : null;
            Images = new Dictionary<string, byte[]>();
            if (Directory.Exists(folder))
                foreach (string file in Directory.GetFiles(folder).Where(f => f != SubjectFilePath && f != TextFilePath && f != HtmlFilePath))
                    Images[file] = File.ReadAllBytes(file);
        }

        public static string TemplatesFolder
        {
            get { return Path.Combine(ConfigurationManager.AppSettings["ProductPath"] ?? ".", "Data", "Templates"); }
        }

        public string Name { get; set; }
        public string Subject { get; set; }
        public string Text { get; set; }
        public string HTML { get; set; }
        public string SubjectFilePath { get; set; }
        public string TextFilePath { get; set; }
        public string HtmlFilePath { get; set; }
        /// <summary>Image files by path.</summary>
        public Dictionary<string, byte[]> Images { get; set; }
    }

    /// <summary>Anti-virus rules as the other nodes of a multi-node setup take them over.</summary>
    public static class AntiVirusRules
    {
        /// <summary>One scan rule (Rule://virusscan/&lt;id&gt;).</summary>
        [Serializable]
        public class VirusScan
        {
            public string Id { get; set; }
            public bool EnableRule { get; set; }
            public bool ScanInternal { get; set; }
        }

        /// <summary>The scan rules of all engines.</summary>
        [Serializable]
        public class VirusScanList
        {
            public List<VirusScan> Items { get; set; } = new List<VirusScan>();
        }
    }
}
