/*
 * Checks a connection profile field by field and gathers one message per failed rule, in the order
 * the checks run, instead of stopping at the first failure. The only shared state is the injected
 * IdentifierValidator, used for the default database name. Every other rule is a local null, blank
 * or range test on the profile and its optional SSH tunnel settings. An empty list means the
 * profile passed every check.
 */
using MelmeVel.Application.Services;
using MelmeVel.Core.Models;

namespace MelmeVel.Application.Validators;

/// <summary>
/// Performs field-level validation on a <see cref="ConnectionProfile"/> before it is saved. Returns a list of
/// human-readable error messages rather than throwing, so the UI can present them inline next to the offending
/// field without exception-driven control flow.
/// </summary>
public sealed class ConnectionProfileValidator
{
    private readonly IdentifierValidator _identifierValidator;

    public ConnectionProfileValidator(IdentifierValidator identifierValidator)
    {
        // Fails at construction so that Validate never has to null-check the dependency.
        _identifierValidator = identifierValidator ?? throw new ArgumentNullException(nameof(identifierValidator));
    }

    public IReadOnlyList<string> Validate(ConnectionProfile profile)
    {
        // A null profile throws instead of producing messages, since it has no fields to report
        // on.
        ArgumentNullException.ThrowIfNull(profile);

        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(profile.Name))
        {
            errors.Add("Connection name is required.");
        }

        if (string.IsNullOrWhiteSpace(profile.Host))
        {
            errors.Add("Host is required.");
        }

        // Both ends are inclusive: 1 and 65535 pass, while 0 and 65536 each add the message.
        if (profile.Port is < 1 or > 65535)
        {
            errors.Add("Port must be between 1 and 65535.");
        }

        if (string.IsNullOrWhiteSpace(profile.UserName))
        {
            errors.Add("User name is required.");
        }

        // A blank default database is allowed and skipped; only a supplied name goes through the
        // identifier rules.
        if (!string.IsNullOrWhiteSpace(profile.DefaultDatabase) && !_identifierValidator.IsValid(profile.DefaultDatabase))
        {
            errors.Add("Default database name is not a valid identifier.");
        }

        // Zero passes here; only negative values are reported.
        if (profile.ConnectTimeoutSeconds < 0)
        {
            errors.Add("Connection timeout cannot be negative.");
        }

        if (profile.CommandTimeoutSeconds < 0)
        {
            errors.Add("Command timeout cannot be negative.");
        }

        // Pool bounds are compared only when pooling is on, so MinPoolSize 10 with MaxPoolSize 5
        // passes if UseConnectionPooling is false.
        if (profile.UseConnectionPooling && profile.MinPoolSize > profile.MaxPoolSize)
        {
            errors.Add("Minimum pool size cannot exceed maximum pool size.");
        }

        // SSH tunnel sanity: if the tunnel is enabled, the host, port and user name must be filled in.
        var tunnel = profile.SshTunnel;
        // A null or disabled tunnel skips all three SSH checks.
        if (tunnel is not null && tunnel.IsEnabled)
        {
            if (string.IsNullOrWhiteSpace(tunnel.Host))
            {
                errors.Add("SSH host is required when the SSH tunnel is enabled.");
            }

            if (tunnel.Port is < 1 or > 65535)
            {
                errors.Add("SSH port must be between 1 and 65535.");
            }

            if (string.IsNullOrWhiteSpace(tunnel.Username))
            {
                errors.Add("SSH user name is required when the SSH tunnel is enabled.");
            }
        }

        return errors;
    }
}
