using System;
using System.Text.RegularExpressions;

namespace MelmeVel.Core.Security
{
    /// <summary>
    /// Provides methods to securely mask or sanitize sensitive connection strings and log parameters.
    /// Performs high-performance C# regex replacements without direct UI dependencies.
    /// </summary>
    public static partial class ConnectionStringMasker
    {
        private const string MaskPlaceholder = "********";

        /// <summary>
        /// Masks sensitive tokens (e.g. Password, Pwd, Secret, Token) within a connection string.
        /// </summary>
        public static string MaskConnectionString(string connectionString)
        {
            // Null and empty input both give an empty string, never null.
            if (string.IsNullOrEmpty(connectionString))
            {
                return string.Empty;
            }

            
            return SensitiveKeyValueRegex().Replace(connectionString, match =>
            {
                string key = match.Groups["key"].Value;
                return $"{key}={MaskPlaceholder}";
            });
        }

        /// <summary>
        /// Masks sensitive patterns in diagnostic log messages or error outputs.
        /// </summary>
        public static string MaskLogMessage(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return string.Empty;
            }

            
            string maskedKeyValue = SensitiveKeyValueRegex().Replace(message, match =>
            {
                string key = match.Groups["key"].Value;
                return $"{key}={MaskPlaceholder}";
            });

            
            // Runs after the key=value pass, so already masked values are replaced again with the
            // same placeholder; this pass also catches "label: value" forms, stopping at
            // whitespace.
            return SensitiveLabelRegex().Replace(maskedKeyValue, match =>
            {
                string label = match.Groups["label"].Value;
                string sep = match.Groups["sep"].Value;
                return $"{label}{sep}{MaskPlaceholder}";
            });
        }

        /// <summary>
        /// The value runs up to the next semicolon, so a password containing a semicolon is only
        /// masked up to that point; the key keeps its original casing in the output.
        /// </summary>
        [GeneratedRegex(@"(?<key>password|pwd|pass|passphrase|secret|token|apikey)\s*=\s*[^;]*", RegexOptions.IgnoreCase)]
        private static partial Regex SensitiveKeyValueRegex();

        /// <summary>
        /// No word boundary is required, so "pass" also matches inside longer words such as
        /// "bypass=x" or "passes: y".
        /// </summary>
        [GeneratedRegex(@"(?<label>password|pwd|pass|passphrase|secret|token|apikey)(?<sep>\s*[:=]\s*)\S+", RegexOptions.IgnoreCase)]
        private static partial Regex SensitiveLabelRegex();
    }
}
