using System.Text;

namespace MelmeVel.Infrastructure.Services;

/// <summary>
/// Splits a SQL script into statements as the mysql client does: a delimiter inside quotes,
/// backticks or comments does not end a statement, and a DELIMITER line at the start of a statement
/// changes the delimiter (for routine, trigger and event bodies).
/// </summary>
public static class SqlScriptSplitter
{
    /// <summary>
    /// The statements in order, trimmed and without their delimiter. Comments between statements are
    /// dropped, comments inside one are kept, and executable comments (/*! ... */) always stay.
    /// </summary>
    public static IEnumerable<string> Split(string script) => Locate(script).Select(s => s.Text);

    /// <summary>
    /// The statement the caret is in, as a script that splits into that one statement: one read
    /// under another delimiter comes with its DELIMITER line. A caret in the blank space after a
    /// statement takes that statement, and a caret before the first one takes the first.
    /// </summary>
    public static string StatementAt(string script, int caretOffset)
    {
        var statements = Locate(script);
        var (_, text, delimiter) = statements.LastOrDefault(s => s.Start <= caretOffset, statements.FirstOrDefault());
        return text is null ? string.Empty : delimiter == ";" ? text : $"DELIMITER {delimiter}\n{text}{delimiter}";
    }

    /// <summary>
    /// The statements of <see cref="Split"/>, each with the offset where its text starts and the
    /// delimiter that ended it.
    /// </summary>
    private static List<(int Start, string Text, string Delimiter)> Locate(string script)
    {
        var statements = new List<(int Start, string Text, string Delimiter)>();
        var current = new StringBuilder();
        var delimiter = ";";
        var blank = true;
        var i = 0;

        void Emit()
        {
            var raw = current.ToString();
            var text = raw.Trim();
            if (text.Length > 0)
            {
                // The text runs unbroken up to the delimiter, so its start follows from its end.
                statements.Add((Math.Min(i, script.Length) - (raw.Length - raw.TrimEnd().Length) - text.Length, text, delimiter));
            }

            current.Clear();
            blank = true;
        }

        while (i < script.Length)
        {
            var c = script[i];
            var next = i + 1 < script.Length ? script[i + 1] : '\0';

            if (blank && c is 'D' or 'd' && IsDelimiterCommand(script, i))
            {
                var end = script.IndexOf('\n', i);
                end = end < 0 ? script.Length : end;
                var argument = script[(i + "DELIMITER".Length)..end].Trim();
                var space = argument.IndexOfAny([' ', '\t']);
                delimiter = space < 0 ? argument : argument[..space];
                if (delimiter.Length == 0)
                {
                    delimiter = ";";
                }

                current.Clear();
                i = end;
                continue;
            }

            if (c is '\'' or '"' or '`')
            {
                var start = i++;
                while (i < script.Length)
                {
                    if (script[i] == '\\' && c != '`')
                    {
                        i += 2;
                        continue;
                    }

                    if (script[i++] == c)
                    {
                        break;
                    }
                }

                current.Append(script, start, Math.Min(i, script.Length) - start);
                blank = false;
                continue;
            }

            var lineComment = c == '#' || (c == '-' && next == '-' && (i + 2 >= script.Length || char.IsWhiteSpace(script[i + 2])));
            if (lineComment || (c == '/' && next == '*'))
            {
                var end = lineComment ? script.IndexOf('\n', i) : script.IndexOf("*/", i + 2, StringComparison.Ordinal);
                end = end < 0 ? script.Length : lineComment ? end : end + 2;
                var executable = !lineComment && i + 2 < script.Length && (script[i + 2] == '!' || script.AsSpan(i + 2).StartsWith("M!"));
                if (executable || !blank)
                {
                    current.Append(script, i, end - i);
                    blank = false;
                }

                i = end;
                continue;
            }

            if (string.CompareOrdinal(script, i, delimiter, 0, delimiter.Length) == 0)
            {
                Emit();
                i += delimiter.Length;
                continue;
            }

            current.Append(c);
            blank &= char.IsWhiteSpace(c);
            i++;
        }

        Emit();
        return statements;
    }

    private static bool IsDelimiterCommand(string script, int index) =>
        string.Compare(script, index, "DELIMITER", 0, "DELIMITER".Length, StringComparison.OrdinalIgnoreCase) == 0
        && index + "DELIMITER".Length < script.Length
        && script[index + "DELIMITER".Length] is ' ' or '\t';
}
