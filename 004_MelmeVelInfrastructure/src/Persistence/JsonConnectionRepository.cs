/*
 * Stores connection profiles as one JSON list on disk and does every read and change as a
 * whole-file load under a process-wide semaphore. Reads just load the list; UpsertAsync and
 * DeleteAsync pass a change to UpdateAsync, which loads, applies it and writes the full list back
 * while still holding the lock, so a concurrent change cannot be lost between read and write.
 */
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Interfaces;
using MelmeVel.Core.Models;

namespace MelmeVel.Infrastructure.Persistence;

/// <summary>
/// Connection profiles in one JSON file. Secrets stand in them only as encrypted references.
/// </summary>
public sealed class JsonConnectionRepository : IConnectionRepository
{
    /// <summary>One lock for the process, so two repositories never interleave writes to the file.</summary>
    private static readonly SemaphoreSlim FileLock = new(1, 1);

    private readonly IPathService _paths;

    public JsonConnectionRepository(IPathService paths)
    {
        _paths = paths;
    }

    public async Task<IReadOnlyList<ConnectionProfile>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await FileLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await LoadAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            FileLock.Release();
        }
    }

    /// <summary>
    /// The whole file is loaded for a single lookup; an unknown id yields null.
    /// </summary>
    public async Task<ConnectionProfile?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) =>
        (await GetAllAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(p => p.Id == id);

    public Task UpsertAsync(ConnectionProfile profile, CancellationToken cancellationToken = default) =>
        UpdateAsync(list =>
        {
            var index = list.FindIndex(p => p.Id == profile.Id);
            // Replacing in place keeps the profile's position in the list; an unknown id is
            // appended at the end.
            if (index >= 0) list[index] = profile;
            else list.Add(profile);
        }, cancellationToken);

    /// <summary>
    /// Removes every profile with this id; when none matches, the list is unchanged but the file is
    /// still rewritten.
    /// </summary>
    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default) =>
        UpdateAsync(list => list.RemoveAll(p => p.Id == id), cancellationToken);

    /// <summary>
    /// A missing file, or one whose JSON is null, becomes an empty list.
    /// </summary>
    private async Task<List<ConnectionProfile>> LoadAsync(CancellationToken cancellationToken) =>
        await JsonFileStore.ReadAsync<List<ConnectionProfile>>(_paths.ConnectionsFilePath, cancellationToken).ConfigureAwait(false)
        ?? new List<ConnectionProfile>();

    /// <summary>
    /// Load, change and write all run under one hold of FileLock, so no other read or update can
    /// come in between; the lock is released even if the change or the write throws.
    /// </summary>
    private async Task UpdateAsync(Action<List<ConnectionProfile>> change, CancellationToken cancellationToken)
    {
        await FileLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var list = await LoadAsync(cancellationToken).ConfigureAwait(false);
            change(list);
            await JsonFileStore.WriteAsync(_paths.ConnectionsFilePath, list, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            FileLock.Release();
        }
    }
}
