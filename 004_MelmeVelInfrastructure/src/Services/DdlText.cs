using System.Text.RegularExpressions;
using MelmeVel.Application.Interfaces;
using MelmeVel.Application.Validators;
using MelmeVel.Core.Exceptions;
using MelmeVel.Infrastructure.Connections;
using MySqlConnector;

namespace MelmeVel.Infrastructure.Services;

/// <summary>
/// Pieces of DDL text, which takes no parameters: checked names, words from a fixed list or of a
/// strict shape (charsets, collations, engines), and quoted string literals. Also runs DDL and
/// drops the connection's cached metadata afterwards.
/// </summary>
internal static partial class DdlText
{
    /// <summary>Throws ValidationException when the validator finds fault with a name.</summary>
    public static void RequireName(this IdentifierNameValidator validator, string? name, string what, IEnumerable<string>? existingNames = null)
    {
        var errors = validator.Validate(name, existingNames, warnOnReservedWord: false);
        if (errors.Count > 0)
        {
            throw new ValidationException(errors.Select(e => $"{what} '{name}': {e}").ToList());
        }
    }

    /// <summary>A charset, collation or engine name: letters, digits and underscores only.</summary>
    public static string Word(string value, string what) =>
        WordRegex().IsMatch(value) ? value : throw new ValidationException($"{what} '{value}' is not a valid name.");

    /// <summary>One of a fixed list of keywords, ignoring case and outer spaces; returns the listed form.</summary>
    public static string OneOf(string? value, string what, params string[] allowed) =>
        allowed.FirstOrDefault(a => string.Equals(a, value?.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? throw new ValidationException($"{what} '{value}' is not one of {string.Join(", ", allowed)}.");

    /// <summary>
    /// Runs statements one by one on a fresh connection, inside the schema when one is given (so
    /// unqualified names in the user's bodies resolve there), then drops the cached metadata.
    /// </summary>
    public static async Task RunAsync(MySqlConnectionFactory factory, IMetadataService metadata, Guid connectionId, string? schema,
        CancellationToken cancellationToken, params string[] statements)
    {
        try
        {
            await using var db = await factory.OpenAsync(connectionId, cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(schema))
            {
                await db.ChangeDatabaseAsync(schema, cancellationToken).ConfigureAwait(false);
            }

            foreach (var sql in statements)
            {
                await using var command = new MySqlCommand(sql, db);
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // Also after a failure: a drop may have gone through before the create failed.
            metadata.InvalidateCache(connectionId);
        }
    }

    [GeneratedRegex("^[A-Za-z0-9_]+$")]
    private static partial Regex WordRegex();
}
