using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using MelmeVel.Core.Models;
using MelmeVel.Core.Security;
using MySqlConnector;

namespace MelmeVel.Infrastructure.Services;

/// <summary>
/// Text shared by the dump and the synchronisation script: SQL literals for row values, the select
/// list that reads them, CREATE statements without their definer and bodies wrapped in DELIMITER;
/// and the running of one given statement, shared by the restore and the script apply.
/// </summary>
internal static partial class SqlScriptText
{
    private static readonly HashSet<string> TextReadTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "date", "datetime", "timestamp", "time", "year", "decimal", "numeric"
    };

    /// <summary>
    /// The columns that hold data (generated ones are left out) and the select list that reads them.
    /// Dates, times and decimals are read as the server's own text, so zero dates, time zones and
    /// precision come back unchanged.
    /// </summary>
    public static (IReadOnlyList<string> Names, string SelectList) DataColumns(IEnumerable<ColumnInfo> columns)
    {
        var data = columns.Where(c => c.GenerationExpression is null).ToList();
        return (data.Select(c => c.Name).ToList(), string.Join(", ", data.Select(c =>
        {
            var name = SqlIdentifierEscaper.EscapeIdentifier(c.Name);
            return TextReadTypes.Contains(c.DataType) ? $"CAST({name} AS CHAR) AS {name}" : name;
        })));
    }

    /// <summary>A value as a SQL literal: NULL, a bare number, a hex literal for bytes, else a quoted string.</summary>
    public static string Literal(object? value) => value switch
    {
        null or DBNull => "NULL",
        bool b => b ? "1" : "0",
        byte[] bytes => bytes.Length == 0 ? "''" : "0x" + Convert.ToHexString(bytes),
        float f => f.ToString("R", CultureInfo.InvariantCulture),
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        sbyte or byte or short or ushort or int or uint or long or ulong or decimal =>
            Convert.ToString(value, CultureInfo.InvariantCulture)!,
        DateTime dt => Quote(dt.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture)),
        _ => Quote(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty)
    };

    /// <summary>A quoted string literal with backslash escapes, as the server reads it without NO_BACKSLASH_ESCAPES.</summary>
    public static string Quote(string text)
    {
        var builder = new StringBuilder(text.Length + 2).Append('\'');
        foreach (var c in text)
        {
            var escape = c switch
            {
                '\\' => '\\',
                '\'' => '\'',
                '\0' => '0',
                '\n' => 'n',
                '\r' => 'r',
                '\x1a' => 'Z',
                _ => '\0'
            };
            _ = escape == '\0' ? builder.Append(c) : builder.Append('\\').Append(escape);
        }

        return builder.Append('\'').ToString();
    }

    /// <summary>
    /// A SHOW CREATE text without its DEFINER clause, so the object is created for the account that
    /// runs the script, and without the trailing whitespace.
    /// </summary>
    public static string StripDefiner(string create) => DefinerRegex().Replace(create, string.Empty, 1).TrimEnd();

    /// <summary>
    /// One statement ending in its delimiter; a body that holds semicolons is wrapped in DELIMITER ;;.
    /// </summary>
    public static string Statement(string sql) => sql.Contains(';')
        ? $"DELIMITER ;;\n{sql};;\nDELIMITER ;\n"
        : sql + ";\n";

    /// <summary>A statement on one line, cut to 120 characters, for messages.</summary>
    public static string Preview(string statement)
    {
        var line = statement.ReplaceLineEndings(" ");
        return line.Length <= 120 ? line : line[..120] + "...";
    }

    /// <summary>Runs one statement as given on an open session.</summary>
    public static async Task ExecuteAsync(MySqlConnection db, string sql, CancellationToken cancellationToken)
    {
        await using var command = new MySqlCommand(sql, db);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Views ordered so that a view comes after the views its text names.</summary>
    public static IEnumerable<T> OrderViews<T>(IReadOnlyList<T> views, Func<T, string> name, Func<T, string> create)
    {
        var left = views.ToList();
        while (left.Count > 0)
        {
            var index = Math.Max(0, left.FindIndex(v => !left.Any(o => name(o) != name(v)
                && create(v).Contains(SqlIdentifierEscaper.EscapeIdentifier(name(o)), StringComparison.Ordinal))));
            yield return left[index];
            left.RemoveAt(index);
        }
    }

    [GeneratedRegex(@"DEFINER\s*=\s*(`(?:[^`]|``)*`|'(?:[^']|'')*'|[^\s@]+)(@(`(?:[^`]|``)*`|'(?:[^']|'')*'|\S+))?\s+", RegexOptions.IgnoreCase)]
    private static partial Regex DefinerRegex();
}
