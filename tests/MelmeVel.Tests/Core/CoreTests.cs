/*
 * Unit tests for three static helpers, run without a server: capability detection from a server
 * type and version string, password masking in connection strings and log text, and backtick
 * quoting of SQL identifiers. Each test calls a helper directly and checks what it returns, so no
 * state is shared and the order of tests does not matter.
 */
using MelmeVel.Core.Capabilities;
using MelmeVel.Core.Enums;
using MelmeVel.Core.Security;

namespace MelmeVel.Tests.Core;

public class ServerCapabilityDetectorTests
{
    [Fact]
    public void MariaDb_10_11_has_its_features_and_none_of_mysql_only()
    {
        // The version string has a distribution suffix after the patch number, and only the three
        // leading numbers are expected to be parsed, giving 10.11.6.
        var caps = ServerCapabilityDetector.Detect(ServerType.MariaDb, "10.11.6-MariaDB-0+deb12u1");

        Assert.Equal(new Version(10, 11, 6), caps.ParsedVersion);
        Assert.True(caps.SupportsSequences);
        Assert.True(caps.SupportsCheckConstraints);
        Assert.True(caps.SupportsDescendingIndexes);
        Assert.False(caps.SupportsCachingSha2Password);
    }

    [Fact]
    public void Unknown_type_or_unparseable_version_gives_no_capability()
    {
        Assert.False(ServerCapabilityDetector.Detect(ServerType.Unknown, "8.0.36").SupportsWindowFunctions);
        // "8" has no minor part, so parsing is expected to fall back to 0.0.0, which is below
        // every feature threshold.
        var bad = ServerCapabilityDetector.Detect(ServerType.MySql, "8");
        Assert.Equal(new Version(0, 0, 0), bad.ParsedVersion);
        Assert.False(bad.SupportsJsonDataType);
    }

    [Fact]
    public void MySql_thresholds_split_on_the_minor_version()
    {
        // 8.0.15 and 8.0.16 differ only in the third number, so the check-constraint threshold has
        // to be compared on the full version.
        Assert.False(ServerCapabilityDetector.Detect(ServerType.MySql, "8.0.15").SupportsCheckConstraints);
        Assert.True(ServerCapabilityDetector.Detect(ServerType.MySql, "8.0.16").SupportsCheckConstraints);
    }
}

public class ConnectionStringMaskerTests
{
    [Fact]
    public void MaskConnectionString_hides_the_password_only()
    {
        // Only the value after "Password=" becomes eight asterisks, and the other keys keep their
        // values and order.
        Assert.Equal("Server=h;Password=********;User ID=u", ConnectionStringMasker.MaskConnectionString("Server=h;Password=s3cret;User ID=u"));
    }

    [Fact]
    public void MaskLogMessage_hides_label_forms_and_empty_gives_empty()
    {
        Assert.Equal("login failed, pwd: ********", ConnectionStringMasker.MaskLogMessage("login failed, pwd: hunter2"));
        // null! gets null past nullable analysis, and the masker is expected to return an empty
        // string instead of throwing.
        Assert.Equal(string.Empty, ConnectionStringMasker.MaskLogMessage(null!));
    }
}

public class SqlIdentifierEscaperTests
{
    [Fact]
    public void EscapeQualifiedName_quotes_each_part()
    {
        Assert.Equal("`shop`.`order items`", SqlIdentifierEscaper.EscapeQualifiedName("shop", "order items"));
    }

    [Fact]
    public void EscapeIdentifier_doubles_backticks_and_rejects_empty()
    {
        Assert.Equal("`a``b`", SqlIdentifierEscaper.EscapeIdentifier("a`b"));
        Assert.Throws<ArgumentException>(() => SqlIdentifierEscaper.EscapeIdentifier(""));
    }

    [Fact]
    public void RequiresQuoting_for_symbols_and_leading_digits_only()
    {
        // Letters, digits, underscore and dollar sign need no quoting, but a leading digit or a
        // hyphen does.
        Assert.False(SqlIdentifierEscaper.RequiresQuoting("order_1$"));
        Assert.True(SqlIdentifierEscaper.RequiresQuoting("1abc"));
        Assert.True(SqlIdentifierEscaper.RequiresQuoting("a-b"));
    }
}
