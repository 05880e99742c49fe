/*
 * Unit tests for the application layer: the connection-string builder, the ALTER risk analyzer,
 * the SQL formatter, the identifier, name, profile and settings validators, and the AddApplication
 * registration. Each test class creates its subject directly, except the last, which resolves
 * services from a ServiceCollection. The expected strings, error counts and risk levels pin down
 * the observable contract of each service.
 */
using MelmeVel.Application.DependencyInjection;
using MelmeVel.Application.Dtos;
using MelmeVel.Application.Options;
using MelmeVel.Application.Services;
using MelmeVel.Application.Validators;
using MelmeVel.Core.Enums;
using MelmeVel.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace MelmeVel.Tests.Application;

public class ConnectionStringBuilderServiceTests
{
    /// <summary>
    /// The builder holds no state the tests depend on, so one instance serves every test in this
    /// class.
    /// </summary>
    private readonly ConnectionStringBuilderService _builder = new();

    [Fact]
    public void Build_writes_server_account_and_options()
    {
        var profile = new ConnectionProfile { Host = "db.local", Port = 3307, UserName = "app", DefaultDatabase = "shop" };

        var text = _builder.Build(profile, "secret");

        // Keys come in a fixed order (server, port, account, password, database), so the assertion
        // checks that order with StartsWith.
        Assert.StartsWith("Server=db.local;Port=3307;User ID=app;Password=secret;Database=shop;", text);
        // This option is written even though the profile never sets it.
        Assert.Contains("AllowPublicKeyRetrieval=false", text);
    }

    [Fact]
    public void Build_quotes_a_value_holding_a_semicolon_and_leaves_out_an_empty_password()
    {
        var profile = new ConnectionProfile { UserName = "u" };

        // The value a;b"c contains a semicolon, so it is wrapped in double quotes and its inner
        // quote is doubled, giving "a;b""c". A null password leaves out the whole Password key
        // rather than writing it empty.
        Assert.Contains("Password=\"a;b\"\"c\"", _builder.Build(profile, "a;b\"c"));
        Assert.DoesNotContain("Password", _builder.Build(profile, null));
    }

    [Theory]
    [InlineData(SslMode.Disabled, "SslMode=None")]
    [InlineData(SslMode.VerifyIdentity, "SslMode=VerifyFull")]
    public void Build_maps_ssl_modes_to_driver_names(SslMode mode, string expected)
    {
        // Each SslMode value is written under the driver's own name, so Disabled becomes None and
        // VerifyIdentity becomes VerifyFull.
        Assert.Contains(expected, _builder.Build(new ConnectionProfile { SslMode = mode }, null));
    }

    [Fact]
    public void Build_uses_the_override_host_and_port_of_a_tunnel()
    {
        var text = _builder.Build(new ConnectionProfile { Host = "far", Port = 3306 }, null, "127.0.0.1", 40000);

        Assert.StartsWith("Server=127.0.0.1;Port=40000;", text);
    }
}

public class AlterRiskAnalyzerTests
{
    /// <summary>
    /// Every design gets the same name and the InnoDB engine, so only the columns and removal lists
    /// set by a test differ between the two designs.
    /// </summary>
    private static TableDesignModel Design(params ColumnDesignModel[] columns) =>
        new() { Name = "t", Engine = "InnoDB", Columns = columns.ToList() };

    [Fact]
    public void A_new_table_carries_no_risk()
    {
        // A null original design means the table is new, so there is nothing to compare and the
        // risk is None.
        var result = new AlterRiskAnalyzer().Analyze(null, Design(new ColumnDesignModel { Name = "id" }));

        Assert.Equal(AlterRiskLevel.None, result.OverallRisk);
    }

    [Fact]
    public void A_dropped_column_is_critical_and_needs_confirmation()
    {
        var original = Design(new ColumnDesignModel { Name = "id" }, new ColumnDesignModel { Name = "note" });
        var proposed = Design(new ColumnDesignModel { Name = "id" });
        proposed.RemovedColumnNames = ["note"];

        var result = new AlterRiskAnalyzer().Analyze(original, proposed);

        // A dropped column is the most severe case checked here: Critical, with both confirmation
        // and a table rebuild required.
        Assert.Equal(AlterRiskLevel.Critical, result.OverallRisk);
        Assert.True(result.RequiresConfirmation);
        Assert.True(result.RequiresTableRebuild);
    }

    [Fact]
    public void Narrowing_a_column_is_high_and_a_dropped_foreign_key_medium()
    {
        var original = Design(new ColumnDesignModel { Name = "n", DataType = "VARCHAR", Length = 255 });
        var narrowed = Design(new ColumnDesignModel { Name = "n", DataType = "VARCHAR", Length = 100 });
        var fkDropped = Design(new ColumnDesignModel { Name = "n", DataType = "VARCHAR", Length = 255 });
        fkDropped.RemovedForeignKeyNames = ["fk_a"];

        // Shrinking VARCHAR(255) to VARCHAR(100) rates High. The dropped foreign key rates Medium
        // and still needs confirmation, but no rebuild.
        Assert.Equal(AlterRiskLevel.High, new AlterRiskAnalyzer().Analyze(original, narrowed).OverallRisk);
        var fk = new AlterRiskAnalyzer().Analyze(original, fkDropped);
        Assert.Equal(AlterRiskLevel.Medium, fk.OverallRisk);
        Assert.True(fk.RequiresConfirmation);
        Assert.False(fk.RequiresTableRebuild);
    }

    [Fact]
    public void Removed_index_is_low_and_engine_change_high()
    {
        var original = Design(new ColumnDesignModel { Name = "id" });
        var indexDropped = Design(new ColumnDesignModel { Name = "id" });
        indexDropped.RemovedIndexNames = ["idx"];
        var engine = Design(new ColumnDesignModel { Name = "id" });
        engine.Engine = "MyISAM";

        var low = new AlterRiskAnalyzer().Analyze(original, indexDropped);
        // A removed index is Low, the one case here that needs no confirmation. Changing the
        // engine from InnoDB to MyISAM rates High.
        Assert.Equal(AlterRiskLevel.Low, low.OverallRisk);
        Assert.False(low.RequiresConfirmation);
        Assert.Equal(AlterRiskLevel.High, new AlterRiskAnalyzer().Analyze(original, engine).OverallRisk);
    }
}

public class SqlFormatterTests
{
    [Fact]
    public void Format_uppercases_keywords_and_breaks_clauses()
    {
        // The newline and tab collapse into one space. Keywords are uppercased, and each clause
        // keyword starts a new line indented by the given width of 2.
        var text = new SqlFormatter().Format("select a,\n\tb from t where a = 1", 2);

        Assert.Equal("SELECT a, b\n  FROM t\n  WHERE a = 1", text);
    }

    [Fact]
    public void Format_keeps_case_when_asked_and_returns_empty_for_blank()
    {
        // With no indent argument and no second clause, the result stays on one line and only the
        // run of spaces collapses.
        Assert.Equal("select x", new SqlFormatter().Format("select   x", uppercaseKeywords: false));
        Assert.Equal("select a\n  from t", new SqlFormatter().Format("select a from t", 2, uppercaseKeywords: false));
        Assert.Equal(string.Empty, new SqlFormatter().Format("  "));
    }

    [Fact]
    public void Format_keeps_compound_clauses_names_comments_and_literals_whole()
    {
        // The word "from" inside created_from does not start a clause, and LEFT JOIN stays
        // together on one line.
        Assert.Equal("SELECT created_from\n  FROM a\n  LEFT JOIN b ON a.id = b.id",
            new SqlFormatter().Format("select created_from from a left join b on a.id = b.id", 2));
        // The line comment stays before its line break. The spaces inside the quoted literal are
        // not collapsed, and its "from" is not treated as a clause.
        Assert.Equal("SELECT a -- pick\n  FROM t\n  WHERE b = 'x  from   y'",
            new SqlFormatter().Format("select a -- pick\nfrom t where b = 'x  from   y'", 2));
    }
}

public class IdentifierValidatorTests
{
    [Fact]
    public void Validate_accepts_a_plain_name_and_a_unicode_one()
    {
        var validator = new IdentifierValidator();

        Assert.True(validator.IsValid("orders_2024"));
        // A non-ASCII letter is accepted in a name.
        Assert.True(validator.IsValid("café"));
    }

    [Fact]
    public void Validate_rejects_blank_overlong_trailing_space_and_nul()
    {
        var validator = new IdentifierValidator();

        // A blank name yields exactly one error.
        Assert.Single(validator.Validate(" "));
        // A 65-character name is one over the limit, and the error message names the limit of 64.
        Assert.Contains(validator.Validate(new string('a', 65)), e => e.Contains("64"));
        Assert.Contains(validator.Validate("name "), e => e.Contains("trailing space"));
        Assert.Contains(validator.Validate("a\0b"), e => e.Contains("NUL"));
    }
}

public class IdentifierNameValidatorTests
{
    private readonly IdentifierNameValidator _validator = new(new IdentifierValidator());

    [Fact]
    public void Validate_accepts_a_fresh_name()
    {
        // The second argument lists names already taken, and "customers" is not among them.
        Assert.Empty(_validator.Validate("customers", ["orders"]));
    }

    [Fact]
    public void Validate_rejects_a_reserved_word_in_any_case_and_a_taken_name()
    {
        Assert.Single(_validator.Validate("select"));
        // With the warning turned off, a reserved word is no longer reported.
        Assert.Empty(_validator.Validate("select", warnOnReservedWord: false));
        // Taken names are compared without regard to case, so "orders" clashes with "Orders".
        Assert.Single(_validator.Validate("orders", ["Orders"]));
    }
}

public class ConnectionProfileValidatorTests
{
    private readonly ConnectionProfileValidator _validator = new(new IdentifierValidator());

    [Fact]
    public void Validate_accepts_a_complete_profile()
    {
        Assert.Empty(_validator.Validate(new ConnectionProfile { Name = "local", UserName = "root" }));
    }

    [Fact]
    public void Validate_reports_every_broken_rule()
    {
        // The test expects one error for each of the five broken settings here, including a
        // minimum pool size above the maximum.
        var profile = new ConnectionProfile { Name = "", Host = "", Port = 0, UserName = "", MinPoolSize = 5, MaxPoolSize = 1 };

        Assert.Equal(5, _validator.Validate(profile).Count);
    }

    [Fact]
    public void Validate_checks_the_ssh_tunnel_only_when_enabled()
    {
        var profile = new ConnectionProfile { Name = "n", UserName = "u", SshTunnel = new SshTunnelSettings { Port = 0 } };
        // The tunnel's invalid port is ignored while the tunnel is disabled.
        Assert.Empty(_validator.Validate(profile));

        profile.SshTunnel.IsEnabled = true;
        // Once the tunnel is enabled, this settings object yields three errors.
        Assert.Equal(3, _validator.Validate(profile).Count);
    }
}

public class SettingsValidationTests
{
    [Fact]
    public void Validate_accepts_the_defaults()
    {
        Assert.Empty(new SettingsValidation().Validate(new SettingsDto()));
    }

    [Fact]
    public void Validate_reports_font_size_family_and_row_limit()
    {
        // A size of 73, a blank family and a limit of -1 give three errors. The next line shows
        // that 72 is still an accepted size and that 0 is an accepted row limit.
        var errors = new SettingsValidation().Validate(new SettingsDto { EditorFontSize = 73, EditorFontFamily = " ", DefaultRowLimit = -1 });

        Assert.Equal(3, errors.Count);
        Assert.Empty(new SettingsValidation().Validate(new SettingsDto { EditorFontSize = 72, DefaultRowLimit = 0 }));
    }
}

public class AddApplicationTests
{
    [Fact]
    public void AddApplication_registers_services_and_default_options()
    {
        using var provider = new ServiceCollection().AddApplication().BuildServiceProvider();

        Assert.NotNull(provider.GetRequiredService<ConnectionStringBuilderService>());
        Assert.NotNull(provider.GetRequiredService<IdentifierNameValidator>());
        Assert.NotNull(provider.GetRequiredService<ConnectionProfileValidator>());
        // Without any configuration, the options resolve to a default query limit of 1000.
        Assert.Equal(1000, provider.GetRequiredService<IOptions<AppOptions>>().Value.DefaultQueryLimit);
    }
}
