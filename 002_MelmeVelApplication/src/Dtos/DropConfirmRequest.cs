/*
 * Describes one pending object drop, with its generated statement, for
 * IDialogService.ConfirmDropAsync and the drop methods of IDatabaseAdminService.
 */
using MelmeVel.Core.Enums;

namespace MelmeVel.Application.Dtos;

public sealed class DropConfirmRequest
{
    public Guid ConnectionId { get; set; }

    public ObjectType ObjectType { get; set; }

    public string ObjectName { get; set; } = string.Empty;

    public string? Schema { get; set; }

    public string GeneratedStatement { get; set; } = string.Empty;

    /// <summary>
    /// Null when no row estimate is given.
    /// </summary>
    public long? EstimatedRowsAffected { get; set; }

    public bool RequiresTypedConfirmation { get; set; }
}
