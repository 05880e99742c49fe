/*
 * Checks a MySQL identifier against a set of rules and returns every rule it breaks, and IsValid
 * reduces that list to a yes/no answer. Apart from the empty case, all rules run, so one name can
 * collect several messages.
 */
using System.Text.RegularExpressions;

namespace MelmeVel.Application.Services;

/// <summary>
/// Validates MySQL object identifier names (database/table/column/index/foreign key) before they are interpolated
/// into SQL. Configuration and declared-parameter values never go through this class - they are always bound as
/// parameters instead.
/// </summary>
public sealed partial class IdentifierValidator
{
    /// <summary>
    /// A name of exactly 64 characters passes; 65 fails.
    /// </summary>
    private const int MaxLength = 64;

    /// <summary>
    /// Returns the list of validation errors for <paramref name="identifier"/>; empty when the identifier is usable.
    /// </summary>
    public IReadOnlyList<string> Validate(string? identifier)
    {
        var errors = new List<string>();

        // Blank input stops here with a single message, so the later checks never see null.
        if (string.IsNullOrWhiteSpace(identifier))
        {
            errors.Add("Identifier cannot be empty.");
            return errors;
        }

        if (identifier.Length > MaxLength)
        {
            errors.Add($"Identifier cannot exceed {MaxLength} characters.");
        }

        if (identifier.EndsWith(' '))
        {
            errors.Add("Identifier cannot end with a trailing space.");
        }

        if (identifier.Contains('\0'))
        {
            errors.Add("Identifier cannot contain a NUL character.");
        }

        // The Table Designer's Schema-Safety Engine requires ASCII object names, but the Object Tree/browser must
        // accept real-world legacy/Unicode names that already exist in the connected MySQL database (otherwise those
        // databases cannot be opened at all). Permit any control-character-free name beyond the strict ASCII pattern.
        if (!ValidCharactersRegex().IsMatch(identifier) && !ContainsOnlyPrintableUnicode(identifier))
        {
            // Reached only when the name fails the ASCII pattern and also holds a control
            // character. For example, 'café' fails the pattern but passes the Unicode check, while
            // 'a\0b' gets both this message and the NUL one.
            errors.Add("Identifier contains characters that are not permitted.");
        }

        return errors;
    }

    /// <summary>
    /// True if <paramref name="identifier"/> passes all validation rules.
    /// </summary>
    public bool IsValid(string identifier) => Validate(identifier).Count == 0;

    /// <summary>
    /// Returns false at the first control character. An empty string would return true, but
    /// Validate never passes one.
    /// </summary>
    private static bool ContainsOnlyPrintableUnicode(string identifier)
    {
        foreach (var c in identifier)
        {
            if (char.IsControl(c))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Matches one or more ASCII letters, digits, underscores or dollar signs, anchored at both
    /// ends.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_$]+$")]
    private static partial Regex ValidCharactersRegex();
}
