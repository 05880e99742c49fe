/*
 * Declares list, save and delete operations for SqlSnippet templates, with deletion going by the
 * snippet's Guid Id.
 */
namespace MelmeVel.Application.Interfaces;

/// <summary>
/// Built-in SQL snippet library (INSERT / SELECT / UPDATE / DELETE templates with placeholder tokens) that users can
/// extend with their own. Enables fast query generation without hand-typing boilerplate.
/// </summary>
public interface ISnippetService
{
    Task<IReadOnlyList<SqlSnippet>> ListAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(SqlSnippet snippet, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid snippetId, CancellationToken cancellationToken = default);
}

/// <summary>A reusable SQL template with named placeholder tokens (e.g. <c>{{table}}</c>) substituted at insert time.</summary>
public sealed class SqlSnippet
{
    /// <summary>
    /// A fresh Guid for each new instance gives every created snippet its own key.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Shortcut { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string Body { get; set; } = string.Empty;

    /// <summary>
    /// False unless set, so new instances are not marked as built-in.
    /// </summary>
    public bool IsBuiltIn { get; set; }
}
