using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeVel.Core.Exceptions;

/// <summary>
/// Raised when user-supplied input fails domain validation rules.
/// Carries one or more error descriptors the UI can surface inline.
/// </summary>
public class ValidationException : GalletiaDbException
{
    /// <summary>
    /// Every constructor initialises Errors, so it is never null.
    /// </summary>
    public ValidationException() { Errors = new List<string>(); }
    /// <summary>
    /// A single message becomes the only error.
    /// </summary>
    public ValidationException(string message) : base(message) { Errors = new List<string> { message }; }
    public ValidationException(string message, Exception innerException)
        : base(message, innerException)
    { Errors = new List<string> { message }; }
    /// <summary>
    /// errors is enumerated twice, once for the message and once for the list, so a one-shot
    /// sequence should be materialised first. Example: "a","b" gives the message "a; b" and two
    /// Errors.
    /// </summary>
    public ValidationException(IEnumerable<string> errors)
        : base(string.Join("; ", errors)) { Errors = errors.ToList(); }

    public IReadOnlyList<string> Errors { get; }
}
