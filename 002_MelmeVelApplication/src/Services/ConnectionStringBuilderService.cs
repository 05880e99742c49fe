/*
 * Builds a semicolon-separated key=value connection string from a profile in a fixed key order.
 * Optional keys are added only when the profile supplies them, and the caller's advanced options
 * come last. The password arrives as a separate argument, and host and port can be overridden per
 * call. AppendPair adds each pair with its separator, and EscapeValue quotes values that would
 * otherwise break the key=value syntax.
 */
using System.Text;
using MelmeVel.Core.Enums;
using MelmeVel.Core.Models;

namespace MelmeVel.Application.Services;

/// <summary>
/// Converts a <see cref="ConnectionProfile"/> into an ADO.NET MySQL connection string, choosing keys the bundled
/// MySqlConnector supports. The password is passed in separately so callers explicitly opt into using plain text
/// (i.e. resolved via <see cref="Interfaces.ISecretProtector"/> first) - this service never reads or protects the
/// password itself.
/// </summary>
public sealed class ConnectionStringBuilderService
{
    public string Build(ConnectionProfile profile, string? plainTextPassword, string? overrideHost = null, int? overridePort = null)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var builder = new StringBuilder();

        AppendPair(builder, "Server", overrideHost ?? profile.Host);
        AppendPair(builder, "Port", (overridePort ?? profile.Port).ToString());
        AppendPair(builder, "User ID", profile.UserName);

        // A null or empty password leaves the Password key out entirely rather than writing an
        // empty value.
        if (!string.IsNullOrEmpty(plainTextPassword))
        {
            AppendPair(builder, "Password", plainTextPassword);
        }

        if (!string.IsNullOrWhiteSpace(profile.DefaultDatabase))
        {
            AppendPair(builder, "Database", profile.DefaultDatabase);
        }

        AppendPair(builder, "CharacterSet", profile.Charset);
        AppendPair(builder, "SslMode", MapSslMode(profile.SslMode));

        if (!string.IsNullOrWhiteSpace(profile.SslCertificatePath))
        {
            AppendPair(builder, "CertificateFile", profile.SslCertificatePath);
        }

        if (!string.IsNullOrWhiteSpace(profile.SslCaCertificatePath))
        {
            AppendPair(builder, "SslCa", profile.SslCaCertificatePath);
        }

        AppendPair(builder, "ConnectionTimeout", profile.ConnectTimeoutSeconds.ToString());
        AppendPair(builder, "DefaultCommandTimeout", profile.CommandTimeoutSeconds.ToString());

        // bool.ToString writes True or False; the two pool size keys are added only when pooling
        // is on.
        AppendPair(builder, "Pooling", profile.UseConnectionPooling.ToString());
        if (profile.UseConnectionPooling)
        {
            AppendPair(builder, "MinimumPoolSize", profile.MinPoolSize.ToString());
            AppendPair(builder, "MaximumPoolSize", profile.MaxPoolSize.ToString());
        }

        AppendPair(builder, "UseCompression", profile.UseCompression.ToString());
        AppendPair(builder, "AllowUserVariables", "true");
        // The server's RSA key is not fetched over an unencrypted link, where anyone in between
        // could hand over their own and read the password.
        AppendPair(builder, "AllowPublicKeyRetrieval", "false");
        // Values are read as the server stores them: TINYINT(1) as a number, CHAR(36) as text.
        AppendPair(builder, "TreatTinyAsBoolean", "false");
        AppendPair(builder, "GuidFormat", "None");

        if (profile.UseKeepAlive)
        {
            AppendPair(builder, "Keepalive", profile.KeepAliveIntervalSeconds.ToString());
        }

        // Advanced options are appended as given, after all built-in keys.
        foreach (var option in profile.AdvancedOptions)
        {
            AppendPair(builder, option.Key, option.Value);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Any SslMode value outside the five named cases falls back to Preferred.
    /// </summary>
    private static string MapSslMode(SslMode sslMode) => sslMode switch
    {
        SslMode.Disabled => "None",
        SslMode.Preferred => "Preferred",
        SslMode.Required => "Required",
        SslMode.VerifyCA => "VerifyCA",
        SslMode.VerifyIdentity => "VerifyFull",
        _ => "Preferred"
    };

    private static void AppendPair(StringBuilder builder, string key, string value)
    {
        // A separator goes before every pair except the first, so the result has no leading or
        // trailing semicolon.
        if (builder.Length > 0)
        {
            builder.Append(';');
        }

        builder.Append(key).Append('=').Append(EscapeValue(value));
    }

    /// <summary>
    /// Values containing ';' or '=' are wrapped in double quotes with inner quotes doubled; for
    /// example, a;b"c becomes "a;b""c". Values with neither character are written as they are.
    /// </summary>
    private static string EscapeValue(string value)
    {
        if (!value.Contains(';', StringComparison.Ordinal) && !value.Contains('=', StringComparison.Ordinal))
        {
            return value;
        }

        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}
