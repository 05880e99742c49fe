/*
 * Validates a name the user proposes for a new object. It starts from the raw syntax messages of
 * IdentifierValidator and adds a case-insensitive duplicate check and a reserved-keyword message
 * to the same list.
 */
using MelmeVel.Application.Services;
using MelmeVel.Core.Constants;

namespace MelmeVel.Application.Validators;

/// <summary>
/// Application-side validator for object names chosen by the user (tables, columns, views) in a "create/rename"
/// dialog. Complements <see cref="IdentifierValidator"/> (raw syntax) with awareness of reserved SQL keywords and
/// uniqueness within a scope, both of which are catchable before the change ever reaches the user's database.
/// </summary>
public sealed class IdentifierNameValidator
{
    private readonly IdentifierValidator _identifierValidator;

    public IdentifierNameValidator(IdentifierValidator identifierValidator)
    {
        _identifierValidator = identifierValidator ?? throw new ArgumentNullException(nameof(identifierValidator));
    }

    /// <summary>
    /// Validates a candidate object name for creation, optionally checking uniqueness against
    /// <paramref name="existingNames"/> (case-insensitive) and warning about reserved keywords.
    /// </summary>
    public IReadOnlyList<string> Validate(string? name, IEnumerable<string>? existingNames = null, bool warnOnReservedWord = true)
    {
        // Seeds the list with the syntax errors, so an empty or overlong name is reported before
        // the checks below run.
        var errors = new List<string>(_identifierValidator.Validate(name));

        // A blank name already carries the empty-identifier message, so the duplicate and keyword
        // checks are skipped.
        if (string.IsNullOrWhiteSpace(name))
        {
            return errors;
        }

        // With OrdinalIgnoreCase, 'orders' counts as taken when existingNames holds 'Orders'.
        if (existingNames is not null && existingNames.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            errors.Add($"The name '{name}' is already in use.");
        }

        // The keyword message lands in the same list as the errors. Pass false to keep an
        // otherwise valid reserved name from being reported.
        if (warnOnReservedWord && SqlKeywords.Reserved.Contains(name))
        {
            errors.Add($"'{name}' is a reserved SQL keyword and should be avoided or will require quoting.");
        }

        return errors;
    }
}
