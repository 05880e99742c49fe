using System;

namespace MelmeVel.Core.Exceptions;

/// <summary>
/// Raised when a backup or restore operation fails.
/// </summary>
public class BackupException : GalletiaDbException
{
    /// <summary>
    /// Standard constructor set, mirroring the base type.
    /// </summary>
    public BackupException() { }
    public BackupException(string message) : base(message) { }
    public BackupException(string message, Exception innerException)
        : base(message, innerException) { }

    /// <summary>
    /// ArchivePath is null unless the caller sets it after construction.
    /// </summary>
    public string? ArchivePath { get; set; }
}
