/*
 * Reformats SQL text in three passes over plain strings. It collapses whitespace, optionally
 * uppercases tokens found in SqlKeywords.Reserved, then inserts line breaks before clause keywords
 * and indents every line after the first. Each pass takes and returns a string, and the order
 * matters: the keyword pass splits on single spaces and relies on the whitespace pass having
 * produced them. Quoted text and comments are set aside before the passes and put back after
 * them; apart from that no tokenizer or parser is involved, so all matching is textual.
 */
using System.Text.RegularExpressions;
using MelmeVel.Core.Constants;

namespace MelmeVel.Application.Services;

/// <summary>
/// Lightweight SQL text formatter for the editor's "beautify" action: normalizes whitespace, optionally uppercases
/// keywords, and breaks major clauses onto their own lines with consistent indentation. Not a full parser - it is a
/// pragmatic, dependency-free best-effort pass over common statement shapes, not a correctness-critical operation.
/// </summary>
public sealed class SqlFormatter
{
    // Clauses that start a new line when they begin a statement segment. Applied longest-first so e.g. "UNION ALL" is
    // matched before a bare "UNION" could be; matching is case-insensitive.
    private static readonly string[] MajorClauseKeywords =
    [
        "SELECT", "FROM", "WHERE", "GROUP BY", "HAVING", "ORDER BY", "LIMIT",
        "INSERT INTO", "VALUES", "UPDATE", "SET", "DELETE FROM",
        "JOIN", "LEFT JOIN", "RIGHT JOIN", "INNER JOIN", "OUTER JOIN", "UNION", "UNION ALL"
    ];

    /// <summary>
    /// Formats <paramref name="sqlText"/>. When <paramref name="uppercaseKeywords"/> is true, every token resembling a
    /// known SQL keyword is uppercased; otherwise token casing is left untouched.
    /// </summary>
    public string Format(string? sqlText, int indentSize = 4, bool uppercaseKeywords = true)
    {
        // Null or whitespace-only input yields an empty string rather than null.
        if (string.IsNullOrWhiteSpace(sqlText))
        {
            return string.Empty;
        }

        // Quoted text and comments stand in the text as numbered marks while the passes run, so none
        // of them changes their content. A line comment's mark ends its line, so the code after it
        // stays out of the comment.
        var kept = new List<string>();
        var masked = Regex.Replace(sqlText, @"'(?:\\.|''|[^'\\])*'|""(?:\\.|""""|[^""\\])*""|`(?:``|[^`])*`|/\*.*?\*/|(?:--(?=\s)|#)[^\n]*",
            m =>
            {
                kept.Add(m.Value);
                var mark = m.Value[0] is '-' or '#' ? '\u0002' : '\u0001';
                return $"{mark}{kept.Count - 1}{mark}";
            },
            RegexOptions.Singleline);

        var normalized = NormalizeWhitespace(masked);
        if (uppercaseKeywords)
        {
            normalized = UppercaseKeywords(normalized);
        }

        var formatted = BreakMajorClauses(normalized.Replace("\u0002 ", "\u0002\n"), indentSize);
        return Regex.Replace(formatted, "[\u0001\u0002]([0-9]+)[\u0001\u0002]", m => kept[int.Parse(m.Groups[1].Value)]);
    }

    private static string NormalizeWhitespace(string sqlText)
    {
        var builder = new System.Text.StringBuilder(sqlText.Length);
        var previousWasWhitespace = false;
        // Any run of whitespace, including newlines and tabs, becomes one space; a newline
        // followed by a tab between SELECT and a turns into "SELECT a".
        foreach (var c in sqlText)
        {
            if (char.IsWhiteSpace(c))
            {
                if (!previousWasWhitespace)
                {
                    builder.Append(' ');
                }

                previousWasWhitespace = true;
            }
            else
            {
                builder.Append(c);
                previousWasWhitespace = false;
            }
        }

        // Trim removes the single space left by whitespace at either end of the input.
        return builder.ToString().Trim();
    }

    private static string UppercaseKeywords(string sqlText)
    {
        // Split on whitespace, trim any surrounding punctuation-only tokens (commas, parentheses) per token, and
        // uppercase only tokens that exactly match a known keyword. Preserves all original spacing as a single
        // space, matching NormalizeWhitespace's output.
        var tokens = sqlText.Split(' ');
        for (var i = 0; i < tokens.Length; i++)
        {
            // Only trailing punctuation is stripped, so 'from,' is checked as 'from', and the
            // slice below recovers the ',' to reattach after uppercasing.
            var token = tokens[i].TrimEnd(',', ';', '(', ')');
            if (SqlKeywords.Reserved.Contains(token))
            {
                // This works because TrimEnd removes characters only at the end, so token is
                // always a prefix of tokens[i] and the remainder is the stripped punctuation.
                var suffix = tokens[i][token.Length..];
                tokens[i] = token.ToUpperInvariant() + suffix;
            }
        }

        return string.Join(' ', tokens);
    }

    private static string BreakMajorClauses(string sqlText, int indentSize)
    {
        var indent = new string(' ', indentSize);
        var result = sqlText;

        // A newline is inserted before every whole-word occurrence of each keyword, which keeps the
        // casing it has in the text. For example, 'SELECT a FROM t WHERE b = 1' becomes 'SELECT a ',
        // 'FROM t ' and 'WHERE b = 1' on separate lines.
        foreach (var keyword in MajorClauseKeywords.OrderByDescending(k => k.Length))
        {
            result = ReplaceWholeWord(result, keyword, "\n");
        }

        // RemoveEmptyEntries drops empty segments, such as the one before the leading newline, and
        // Trim removes the space left before each break.
        var lines = result.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToList();

        // When no clause keyword split the text, the normalized input is returned as it is,
        // without indentation.
        if (lines.Count <= 1)
        {
            return sqlText;
        }

        var builder = new System.Text.StringBuilder();
        // The first line stays flush left and each later line gets indentSize spaces, so the
        // example above comes out as 'SELECT a', then '    FROM t' and '    WHERE b = 1'.
        builder.Append(lines[0]);
        for (var i = 1; i < lines.Count; i++)
        {
            builder.Append('\n').Append(indent).Append(lines[i]);
        }

        return builder.ToString();
    }

    private static string ReplaceWholeWord(string text, string word, string prefix)
    {
        // Case-insensitive, whole-word (no adjacent letter, digit or underscore on either side) insertion of the
        // prefix before every occurrence of the word.
        var builder = new System.Text.StringBuilder();
        var searchFrom = 0;

        while (true)
        {
            // OrdinalIgnoreCase lets 'from' match FROM.
            var index = text.IndexOf(word, searchFrom, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                builder.Append(text.AsSpan(searchFrom));
                break;
            }

            // A boundary is the edge of the text or any character that is not a letter, digit or
            // underscore; in 'selection' and 'created_from' the keyword is part of a name and is
            // not replaced.
            var beforeOk = index == 0 || !(char.IsLetterOrDigit(text[index - 1]) || text[index - 1] == '_');
            var afterOk = index + word.Length >= text.Length || !(char.IsLetterOrDigit(text[index + word.Length]) || text[index + word.Length] == '_');
            // A word that ends the clause keyword its line begins with (JOIN in LEFT JOIN, FROM in
            // DELETE FROM) was set on that line by the longer keyword's pass.
            var lineStart = text.LastIndexOf('\n', index) + 1;
            var placed = MajorClauseKeywords.Contains(text[lineStart..(index + word.Length)], StringComparer.OrdinalIgnoreCase);

            if (beforeOk && afterOk && !placed)
            {
                builder.Append(text.AsSpan(searchFrom, index - searchFrom)).Append(prefix).Append(text.AsSpan(index, word.Length));
                // Resuming after the matched word keeps the inserted copy of the word from being
                // matched again, so the loop cannot repeat on it.
                searchFrom = index + word.Length;
            }
            else
            {
                // On a rejected hit only one character is copied and the search moves one step on,
                // which lets the loop finish while still finding later matches.
                builder.Append(text.AsSpan(searchFrom, index + 1 - searchFrom));
                searchFrom = index + 1;
            }
        }

        return builder.ToString();
    }
}
