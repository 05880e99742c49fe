/*
 * Records audit actions, optionally tied to a connection id, and reads back stored entries up to
 * maxCount.
 */
namespace MelmeVel.Application.Interfaces;

public partial interface IAuditService
{
    Task RecordAsync(Guid? connectionId, string action, string details, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AuditEntry>> GetRecentAsync(int maxCount, CancellationToken cancellationToken = default);
}
