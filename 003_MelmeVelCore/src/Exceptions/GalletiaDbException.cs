using System;

namespace MelmeVel.Core.Exceptions;

/// <summary>
/// Base exception for all domain errors.
/// </summary>
public class GalletiaDbException : Exception
{
    /// <summary>
    /// Base of the domain exceptions below, so callers can catch them all with one type.
    /// </summary>
    public GalletiaDbException() { }
    public GalletiaDbException(string message) : base(message) { }
    public GalletiaDbException(string message, Exception innerException)
        : base(message, innerException) { }
}
