/*
 * Input for IDatabaseAdminService.CreateDatabaseAsync; IfNotExists defaults to true, and
 * CharacterSet and Collation stay null unless chosen.
 */
namespace MelmeVel.Application.Dtos;

public sealed class CreateDatabaseRequest
{
    public Guid ConnectionId { get; set; }

    public string DatabaseName { get; set; } = string.Empty;

    public bool IfNotExists { get; set; } = true;

    public string? CharacterSet { get; set; }

    public string? Collation { get; set; }
}
