/*
 * Asynchronous account administration on a server chosen by connectionId: listing users and roles,
 * creating, locking, re-passwording and dropping accounts, and granting or revoking privileges.
 * Each per-account method names the account by userName together with host, not by userName alone.
 * Passwords pass through this contract as plain text.
 */
using MelmeVel.Core.Models;

namespace MelmeVel.Application.Interfaces;

public interface IUserManagementService
{
    Task<IReadOnlyList<UserInfo>> GetUsersAsync(Guid connectionId, CancellationToken cancellationToken = default);

    Task CreateUserAsync(Guid connectionId, string userName, string host, string plainTextPassword, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike CreateUserAsync, this also takes grants and returns a PrivilegeApplyResult rather
    /// than a plain Task.
    /// </summary>
    Task<PrivilegeApplyResult> CreateUserWithPrivilegesAsync(Guid connectionId, string userName, string host, string plainTextPassword, IReadOnlyList<GrantInfo> grants, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a PrivilegeApplyResult, while GrantPrivilegesAsync and RevokePrivilegesAsync below
    /// return no result.
    /// </summary>
    Task<PrivilegeApplyResult> ApplyPrivilegesAsync(Guid connectionId, string userName, string host, IReadOnlyList<GrantInfo> grants, CancellationToken cancellationToken = default);

    Task ChangePasswordAsync(Guid connectionId, string userName, string host, string newPlainTextPassword, CancellationToken cancellationToken = default);

    Task GrantPrivilegesAsync(Guid connectionId, string userName, string host, IReadOnlyList<GrantInfo> grants, CancellationToken cancellationToken = default);

    Task RevokePrivilegesAsync(Guid connectionId, string userName, string host, IReadOnlyList<GrantInfo> grants, CancellationToken cancellationToken = default);

    Task SetAccountLockedAsync(Guid connectionId, string userName, string host, bool isLocked, CancellationToken cancellationToken = default);

    Task DropUserAsync(Guid connectionId, string userName, string host, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<string>> GetRolesAsync(Guid connectionId, CancellationToken cancellationToken = default);
}
