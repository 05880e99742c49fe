namespace MelmeVel.Infrastructure.Services;

/// <summary>
/// Cuts a script into the statements a server runs one at a time, as the mysql client does: a
/// delimiter inside quotes, backticks or comments does not end a statement, and a DELIMITER line at
/// the start of a statement changes the delimiter (so routine bodies can hold semicolons).
/// </summary>
internal static class SqlScriptSplitter
{
    /// <summary>
    /// Yields each statement trimmed and without its delimiter. Statements holding nothing but
    /// comments are skipped; executable comments (/*! … */) count as content and are kept.
    /// </summary>
    public static IEnumerable<string> Split(string script)
    {
        var delimiter = ";";
        var start = 0;
        var hasContent = false;
        var i = 0;
        while (i < script.Length)
        {
            var c = script[i];
            if (!hasContent && (i == 0 || char.IsWhiteSpace(script[i - 1])) && TryReadDelimiterCommand(script, i, out var newDelimiter, out var lineEnd))
            {
                delimiter = newDelimiter;
                i = start = lineEnd;
                continue;
            }

            if (c is '\'' or '"' or '`')
            {
                i = SkipQuoted(script, i);
                hasContent = true;
            }
            else if (c == '#' || (c == '-' && At(script, i + 1) == '-' && (i + 2 >= script.Length || char.IsWhiteSpace(script[i + 2]))))
            {
                var end = script.IndexOf('\n', i);
                i = end < 0 ? script.Length : end + 1;
            }
            else if (c == '/' && At(script, i + 1) == '*')
            {
                hasContent |= At(script, i + 2) == '!' || (At(script, i + 2) == 'M' && At(script, i + 3) == '!');
                var end = script.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? script.Length : end + 2;
            }
            else if (string.CompareOrdinal(script, i, delimiter, 0, delimiter.Length) == 0)
            {
                if (hasContent)
                {
                    yield return script[start..i].Trim();
                }

                i = start = i + delimiter.Length;
                hasContent = false;
            }
            else
            {
                hasContent |= !char.IsWhiteSpace(c);
                i++;
            }
        }

        if (hasContent)
        {
            yield return script[start..].Trim();
        }
    }

    private static char At(string text, int index) => index < text.Length ? text[index] : '\0';

    /// <summary>Index just past a quoted run; quotes double to escape, and in strings a backslash escapes too.</summary>
    private static int SkipQuoted(string text, int open)
    {
        var quote = text[open];
        var i = open + 1;
        while (i < text.Length)
        {
            if (text[i] == '\\' && quote != '`')
            {
                i += 2;
            }
            else if (text[i] == quote)
            {
                if (At(text, i + 1) != quote)
                {
                    return i + 1;
                }

                i += 2;
            }
            else
            {
                i++;
            }
        }

        return text.Length;
    }

    /// <summary>Reads "DELIMITER token" up to the end of its line.</summary>
    private static bool TryReadDelimiterCommand(string text, int i, out string delimiter, out int lineEnd)
    {
        const string keyword = "DELIMITER";
        delimiter = string.Empty;
        lineEnd = i;
        if (string.Compare(text, i, keyword, 0, keyword.Length, StringComparison.OrdinalIgnoreCase) != 0
            || At(text, i + keyword.Length) is not (' ' or '\t'))
        {
            return false;
        }

        var end = text.IndexOf('\n', i);
        lineEnd = end < 0 ? text.Length : end + 1;
        var token = text[(i + keyword.Length)..(end < 0 ? text.Length : end)].Trim().Split(' ', '\t')[0];
        delimiter = token;
        return token.Length > 0;
    }
}
