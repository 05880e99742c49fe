/*
 * Input for IRestoreService.RestoreAsync, naming the source file and the schemas to restore; by
 * default the restore stops at the first error.
 */
namespace MelmeVel.Application.Dtos;

public sealed class RestoreRequestDto
{
    public Guid ConnectionId { get; set; }

    public string SourcePath { get; set; } = string.Empty;

    public IReadOnlyList<string> SchemasToRestore { get; set; } = Array.Empty<string>();

    public string? TargetSchemaOverride { get; set; }

    public bool DropExistingObjects { get; set; }

    public bool StopOnFirstError { get; set; } = true;

    public string? EncryptedArchivePassphraseRef { get; set; }
}
