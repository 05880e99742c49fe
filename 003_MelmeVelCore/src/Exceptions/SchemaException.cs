using System;

namespace MelmeVel.Core.Exceptions;

/// <summary>
/// Raised when schema introspection finds an inconsistency or
/// incomplete metadata during reconstruction/migration.
/// </summary>
public class SchemaException : GalletiaDbException
{
    /// <summary>
    /// Standard constructor set, mirroring the base type.
    /// </summary>
    public SchemaException() { }
    public SchemaException(string message) : base(message) { }
    public SchemaException(string message, Exception innerException)
        : base(message, innerException) { }

    /// <summary>
    /// ObjectName is null unless the caller sets it after construction.
    /// </summary>
    public string? ObjectName { get; set; }
}
