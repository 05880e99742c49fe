using System;
using System.Text;

namespace MelmeVel.Core.Security
{
    /// <summary>
    /// Helper class that securely wraps and sanitizes SQL identifiers (e.g. table and column names) 
    /// using MySQL backtick syntax (` ) to prevent SQL keyword collisions and injections.
    /// </summary>
    public static class SqlIdentifierEscaper
    {
        /// <summary>
        /// Escapes a MySQL identifier by doubling existing backticks and wrapping the name in backticks.
        /// </summary>
        public static string EscapeIdentifier(string identifier)
        {
            if (string.IsNullOrEmpty(identifier))
            {
                throw new ArgumentException("Identifier cannot be null or empty.", nameof(identifier));
            }

            
            // Doubling is the only escape MySQL needs inside backticks, e.g. a`b becomes `a``b`.
            string escaped = identifier.Replace("`", "``", StringComparison.Ordinal);
            return $"`{escaped}`";
        }

        /// <summary>
        /// Escapes a qualified path of identifiers (e.g. database.table.column).
        /// </summary>
        public static string EscapeQualifiedName(params string[] parts)
        {
            // An empty part still throws from EscapeIdentifier.
            if (parts == null || parts.Length == 0)
            {
                throw new ArgumentException("At least one identifier part must be supplied.", nameof(parts));
            }

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append('.');
                }
                // Each part is escaped on its own, so a dot inside a part stays part of that name,
                // e.g. ("a.b","c") gives `a.b`.`c`.
                sb.Append(EscapeIdentifier(parts[i]));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Determines whether a string identifier contains characters that necessitate quoting.
        /// Useful to prevent syntax overhead on simple alphanumeric names.
        /// </summary>
        public static bool RequiresQuoting(string identifier)
        {
            if (string.IsNullOrEmpty(identifier))
            {
                return true;
            }

            
            // Only ASCII letters, digits, underscore and dollar pass; any other character,
            // including non-ASCII letters, requires quoting.
            foreach (char c in identifier)
            {
                if (!((c >= 'a' && c <= 'z') ||
                      (c >= 'A' && c <= 'Z') ||
                      (c >= '0' && c <= '9') ||
                      c == '_' ||
                      c == '$'))
                {
                    return true;
                }
            }

            // Names made only of allowed characters still need quoting when they start with a
            // digit, e.g. 1abc; reserved words are not checked here.
            return char.IsDigit(identifier[0]);
        }
    }
}
