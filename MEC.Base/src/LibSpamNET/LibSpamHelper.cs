/*
 * Turns one reported message into a set of distinct tokens and folds them into the spam or ham
 * token file. The byte-array entry points parse the message as MIME and pass its subject, body and
 * attachments to the string overload of Tokens. Add then rewrites the whole token file: it reads
 * the existing counts, adds one message, adds one to each token's count and writes everything back
 * sorted. Because tokens form a set, a word repeated within one message counts only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;

namespace LibSpamNET
{
    /// <summary>
    /// Trains the Bayesian filter from messages users report: each message's tokens are added to
    /// the spam or ham token file. A token file holds a "#messages N" line and one "token count"
    /// line per token.
    /// </summary>
    public class LibSpamHelper
    {
        /// <summary>
        /// Matches runs of letters, digits, $, ', ! or - that are 3 to 40 long; a 45-character run
        /// gives a 40-character match and then a 5-character match.
        /// </summary>
        private static readonly Regex Word = new Regex(@"[\p{L}\p{N}$'!-]{3,40}", RegexOptions.Compiled);
        private readonly string _spamTokenFile;
        private readonly string _hamTokenFile;

        public LibSpamHelper(string spamTokenFile, string hamTokenFile)
        {
            _spamTokenFile = spamTokenFile;
            _hamTokenFile = hamTokenFile;
        }

        public void extractHAMTokens(string subject, string body, List<string> attachmentNames, List<long> attachmentSizes) =>
            Add(_hamTokenFile, Tokens(subject, body, attachmentNames, attachmentSizes));

        public void extractHAMTokens(byte[] message) => Add(_hamTokenFile, Tokens(message));

        public void extractSPAMTokens(string subject, string body, List<string> attachmentNames, List<long> attachmentSizes) =>
            Add(_spamTokenFile, Tokens(subject, body, attachmentNames, attachmentSizes));

        public void extractSPAMTokens(byte[] message) => Add(_spamTokenFile, Tokens(message));

        /// <summary>
        /// Distinct tokens of one message: subject words ("subject:" prefix), body words, and each
        /// attachment's name and size class ("attach:", "attachsize:" with the size's power of two).
        /// </summary>
        private static HashSet<string> Tokens(string subject, string body, List<string> attachmentNames, List<long> attachmentSizes)
        {
            var tokens = new HashSet<string>(StringComparer.Ordinal);
            foreach (Match m in Word.Matches(subject ?? string.Empty))
                tokens.Add("subject:" + m.Value.ToLowerInvariant());
            foreach (Match m in Word.Matches(body ?? string.Empty))
                tokens.Add(m.Value.ToLowerInvariant());
            // Spaces become underscores, so a name like "My File.pdf" gives "attach:my_file.pdf"
            // and its line keeps one space, before the count.
            foreach (var name in attachmentNames ?? new List<string>())
                tokens.Add("attach:" + name.ToLowerInvariant().Replace(' ', '_'));
            // The size class is the whole part of log2(size): 3000 bytes gives log2 ≈ 11.55, so
            // "attachsize:11"; sizes of 0, 1 and below all give 0.
            foreach (var size in attachmentSizes ?? new List<long>())
                tokens.Add("attachsize:" + (size <= 0 ? 0 : (int)Math.Log(size, 2)));
            return tokens;
        }

        /// <summary>The tokens of a whole message (MIME): its subject, text (or HTML without tags) and attachments.</summary>
        private static HashSet<string> Tokens(byte[] message)
        {
            using (var stream = new MemoryStream(message))
            {
                var mime = MimeMessage.Load(stream);
                // Tags become spaces rather than nothing, so words on either side of a tag are not
                // joined into one token.
                var body = mime.TextBody ?? Regex.Replace(mime.HtmlBody ?? string.Empty, "<[^>]*>", " ");
                var attachments = mime.Attachments.OfType<MimePart>().ToList();
                var sizes = attachments.Select(a =>
                {
                    using (var content = new MemoryStream())
                    {
                        // Counts the decoded size, not the encoded one; a part with no content
                        // counts as 0.
                        a.Content?.DecodeTo(content);
                        return content.Length;
                    }
                }).ToList();
                return Tokens(mime.Subject, body, attachments.Select(a => a.FileName ?? string.Empty).ToList(), sizes);
            }
        }

        /// <summary>Adds one message's tokens to the token file, creating it when missing.</summary>
        private static void Add(string tokenFile, HashSet<string> tokens)
        {
            if (string.IsNullOrEmpty(tokenFile))
                throw new ArgumentException("No token file is configured");
            // Holds the file unshared for the whole read and rewrite, so a second trainer cannot
            // open it meanwhile; a missing file starts with no messages and no tokens.
            using (var file = new FileStream(tokenFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                var counts = new Dictionary<string, long>(StringComparer.Ordinal);
                long messages = 0;
                var reader = new StreamReader(file, Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var i = line.LastIndexOf(' ');
                    // Lines with no space, or with no number after the last space, are skipped; if
                    // a token appears twice, the later line's count wins.
                    if (i <= 0 || !long.TryParse(line.Substring(i + 1), out var n))
                        continue;
                    if (line.StartsWith("#messages ", StringComparison.Ordinal))
                        messages = n;
                    else
                        counts[line.Substring(0, i)] = n;
                }
                // Adds one message per call, even when the message yielded no tokens.
                messages++;
                foreach (var token in tokens)
                    counts[token] = counts.TryGetValue(token, out var n) ? n + 1 : 1;

                // Truncates only after everything has been read, so the new content replaces the
                // old instead of being appended.
                file.SetLength(0);
                var writer = new StreamWriter(file, new UTF8Encoding(false));
                writer.WriteLine("#messages " + messages);
                foreach (var pair in counts.OrderBy(p => p.Key, StringComparer.Ordinal))
                    writer.WriteLine(pair.Key + " " + pair.Value);
                // The writer is never disposed, so without this flush its buffered lines would be
                // lost when the file closes.
                writer.Flush();
            }
        }
    }
}
