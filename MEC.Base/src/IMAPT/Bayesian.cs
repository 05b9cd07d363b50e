using System;
using System.IO;

namespace IMAPT
{
    /// <summary>
    /// The Bayesian filter's weights file: "ham N", "spam N" and "threshold N" lines give the
    /// messages it was trained on and the count each side needs before the filter may be used.
    /// </summary>
    public static class Bayesian
    {
        private const uint DefaultThreshold = 500;
        private const uint ErrorFileNotFound = 2;
        private const uint ErrorInvalidData = 13;

        /// <summary>
        /// Reads the weights file: flag 1 when both counts reach the threshold. Returns 0, or an
        /// error code with every value 0.
        /// </summary>
        public static unsafe uint FilterableWeightsFile(string file, uint* flag, uint* hamCount, uint* spamCount, uint* threshold)
        {
            *flag = *hamCount = *spamCount = *threshold = 0;
            if (!File.Exists(file))
                return ErrorFileNotFound;
            uint ham = 0, spam = 0, limit = DefaultThreshold;
            foreach (var line in File.ReadLines(file))
            {
                var parts = line.Split(new[] { ' ', '\t', '=' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 2)
                    continue;
                if (!uint.TryParse(parts[1], out var value))
                    return ErrorInvalidData;
                switch (parts[0].ToLowerInvariant())
                {
                    case "ham": ham = value; break;
                    case "spam": spam = value; break;
                    case "threshold": limit = value; break;
                }
            }
            *hamCount = ham;
            *spamCount = spam;
            *threshold = limit;
            *flag = ham >= limit && spam >= limit ? 1u : 0u;
            return 0;
        }
    }
}
