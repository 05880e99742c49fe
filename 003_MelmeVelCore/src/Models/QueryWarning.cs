namespace MelmeVel.Core.Models;

/// <summary>
/// A non-fatal diagnostic returned by SHOW WARNINGS after statement execution.
/// </summary>
public sealed class QueryWarning
{
    /// <summary>
    /// Level defaults to "Warning".
    /// </summary>
    public string Level { get; set; } = "Warning";
    /// <summary>
    /// Code holds the server's numeric warning code.
    /// </summary>
    public int Code { get; set; }
    public string Message { get; set; } = string.Empty;
}
