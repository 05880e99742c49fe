using MelmeVel.Application.Dtos;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;
using MelmeVel.Core.Exceptions;
using MelmeVel.Core.Models;

namespace MelmeVel.Tests.Infrastructure;

public class TableDesignerServiceTests : IClassFixture<ServerFixture>
{
    private readonly ServerFixture _fx;
    private readonly ITableDesignerService _designer;

    public TableDesignerServiceTests(ServerFixture fixture)
    {
        _fx = fixture;
        _designer = fixture.Get<ITableDesignerService>();
    }

    /// <summary>A new order table as the designer sends it: key, index and foreign key to a customer table.</summary>
    private async Task<string> CreateOrderTableAsync(string prefix)
    {
        await _fx.ExecAsync($"CREATE TABLE {prefix}_customer (id INT PRIMARY KEY)");
        var design = await _designer.LoadDesignAsync(_fx.ConnectionId, _fx.Database, null);
        Assert.True(design!.IsNewTable);
        design.Name = prefix + "_order";
        (design.CharacterSet, design.Collation) = ("utf8mb4", "utf8mb4_unicode_ci");
        design.Comment = "orders";
        design.Columns =
        [
            new() { Name = "id", DataType = "INT", IsPrimaryKey = true, IsAutoIncrement = true, IsNullable = false, IsNew = true },
            new() { Name = "customer_id", DataType = "INT", IsNullable = false, IsNew = true },
            new() { Name = "code", DataType = "VARCHAR", Length = 20, IsNullable = false, DefaultValue = "it's", IsNew = true },
            new() { Name = "amount", DataType = "DECIMAL", Precision = 10, Scale = 2, IsUnsigned = true, IsNew = true },
            new() { Name = "state", DataType = "ENUM", EnumValues = ["new", "paid"], IsNew = true },
            new() { Name = "created", DataType = "DATETIME", DefaultValue = "CURRENT_TIMESTAMP", IsDefaultExpression = true, IsNew = true }
        ];
        design.Indexes = [new IndexInfo { Name = "idx_customer", Columns = [new IndexColumnInfo { ColumnName = "customer_id", SequenceInIndex = 1 }] }];
        design.ForeignKeys = [new ForeignKeyInfo { Name = prefix + "_fk_customer", Columns = ["customer_id"], ReferencedTable = prefix + "_customer", ReferencedColumns = ["id"], OnDelete = "CASCADE" }];

        var script = await _designer.GenerateScriptAsync(null, design);
        Assert.StartsWith($"CREATE TABLE `{_fx.Database}`.`{prefix}_order` (", script);
        await _designer.ApplyDesignAsync(_fx.ConnectionId, null, design);
        return prefix + "_order";
    }

    [Fact]
    public async Task A_new_table_with_key_index_and_foreign_key_is_applied_and_loads_back()
    {
        var name = await CreateOrderTableAsync("n");
        var loaded = await _designer.LoadDesignAsync(_fx.ConnectionId, _fx.Database, name);

        Assert.NotNull(loaded);
        Assert.Equal((false, name, name, "InnoDB", "utf8mb4", "utf8mb4_unicode_ci", "orders"),
            (loaded.IsNewTable, loaded.Name, loaded.OriginalName, loaded.Engine, loaded.CharacterSet, loaded.Collation, loaded.Comment));
        Assert.Equal(new[] { "id", "customer_id", "code", "amount", "state", "created" }, loaded.Columns.Select(c => c.Name));
        Assert.All(loaded.Columns, c => Assert.Equal((c.Name, false), (c.OriginalName!, c.IsNew)));
        var id = loaded.Columns[0];
        Assert.Equal(("INT", true, true, false), (id.DataType, id.IsPrimaryKey, id.IsAutoIncrement, id.IsNullable));
        var code = loaded.Columns[2];
        Assert.Equal(("VARCHAR", 20, "it's", false), (code.DataType, code.Length, code.DefaultValue, code.IsDefaultExpression));
        var amount = loaded.Columns[3];
        Assert.Equal(("DECIMAL", 10, 2, true), (amount.DataType, amount.Precision, amount.Scale, amount.IsUnsigned));
        Assert.Equal(new[] { "new", "paid" }, loaded.Columns[4].EnumValues);
        Assert.True(loaded.Columns[5].IsDefaultExpression);

        var index = Assert.Single(loaded.Indexes, i => !i.IsPrimaryKey);
        Assert.Equal(("idx_customer", "customer_id"), (index.Name, Assert.Single(index.Columns).ColumnName));
        var fk = Assert.Single(loaded.ForeignKeys);
        Assert.Equal(("n_fk_customer", "n_customer", "id", "CASCADE"), (fk.Name, fk.ReferencedTable, Assert.Single(fk.ReferencedColumns), fk.OnDelete));
    }

    [Fact]
    public async Task Adding_widening_renaming_and_dropping_columns_is_one_alter_rated_critical()
    {
        var name = await CreateOrderTableAsync("c");
        var original = await _designer.LoadDesignAsync(_fx.ConnectionId, _fx.Database, name);
        var proposed = await _designer.LoadDesignAsync(_fx.ConnectionId, _fx.Database, name);
        proposed!.Columns.Add(new ColumnDesignModel { Name = "note", DataType = "TEXT", IsNew = true });
        proposed.Columns.Single(c => c.Name == "code").Length = 40;
        proposed.Columns.Single(c => c.Name == "amount").Name = "total";
        proposed.Columns.RemoveAll(c => c.Name == "state");
        proposed.RemovedColumnNames.Add("state");

        var script = await _designer.GenerateScriptAsync(original, proposed);
        Assert.StartsWith($"ALTER TABLE `{_fx.Database}`.`{name}`", script);
        Assert.Single(script.Split("ALTER TABLE")[1..]);
        Assert.Contains("DROP COLUMN `state`", script);
        Assert.Contains("ADD COLUMN `note` TEXT NULL", script);
        Assert.Contains("MODIFY COLUMN `code` VARCHAR(40)", script);
        Assert.Contains("CHANGE COLUMN `amount` `total` DECIMAL(10,2) UNSIGNED", script);

        var risk = await _designer.AnalyzeRiskAsync(original, proposed);
        Assert.Equal(AlterRiskLevel.Critical, risk.OverallRisk);
        Assert.True(risk.RequiresConfirmation);

        await _designer.ApplyDesignAsync(_fx.ConnectionId, original, proposed);
        var applied = await _designer.LoadDesignAsync(_fx.ConnectionId, _fx.Database, name);
        Assert.Equal(new[] { "id", "customer_id", "code", "total", "created", "note" }, applied!.Columns.Select(c => c.Name));
        Assert.Equal(40, applied.Columns[2].Length);
    }

    [Fact]
    public async Task An_unchanged_design_generates_no_statement()
    {
        await _fx.ExecAsync(
            "CREATE TABLE u_same (id BIGINT UNSIGNED NOT NULL, code CHAR(3) CHARACTER SET latin1 NOT NULL DEFAULT 'abc', " +
            "at DATETIME(3) NULL, score DOUBLE, flags SET('a','b''c') COMMENT 'f', body TEXT, total INT AS (id * 2) VIRTUAL, " +
            "PRIMARY KEY (id, code), UNIQUE KEY uq_at (at), FULLTEXT KEY ft_body (body)) ENGINE=InnoDB COMMENT='same'");
        var first = await _designer.LoadDesignAsync(_fx.ConnectionId, _fx.Database, "u_same");
        var second = await _designer.LoadDesignAsync(_fx.ConnectionId, _fx.Database, "u_same");

        Assert.Equal(string.Empty, await _designer.GenerateScriptAsync(first, second!));
        Assert.Equal(new[] { "a", "b'c" }, first!.Columns.Single(c => c.Name == "flags").EnumValues);
        Assert.Equal(3, first.Columns.Single(c => c.Name == "at").Length);
        Assert.Null(await _designer.LoadDesignAsync(_fx.ConnectionId, _fx.Database, "u_missing"));
    }

    [Fact]
    public async Task Invalid_names_and_options_are_refused_before_the_server_is_asked()
    {
        // An unsaved connection id fails with InvalidOperationException once the server is asked.
        var nowhere = Guid.NewGuid();
        var admin = _fx.Get<IDatabaseAdminService>();
        var objects = _fx.Get<IObjectManagementService>();
        TableDesignModel Table(params string[] columns) =>
            new() { Schema = "s", Name = "t", IsNewTable = true, Columns = columns.Select(c => new ColumnDesignModel { Name = c }).ToList() };

        await Assert.ThrowsAsync<ValidationException>(() => _designer.ApplyDesignAsync(nowhere, null, Table("a", "A")));
        await Assert.ThrowsAsync<ValidationException>(() => _designer.ApplyDesignAsync(nowhere, null, Table(new string('x', 65))));
        await Assert.ThrowsAsync<ValidationException>(() => _designer.GenerateScriptAsync(null, Table("a ")));
        await Assert.ThrowsAsync<ValidationException>(() => admin.CreateDatabaseAsync(new CreateDatabaseRequest { ConnectionId = nowhere, DatabaseName = "" }));
        await Assert.ThrowsAsync<ValidationException>(() => admin.CreateDatabaseAsync(
            new CreateDatabaseRequest { ConnectionId = nowhere, DatabaseName = "mv5_x", CharacterSet = "utf8mb4; DROP DATABASE mysql" }));
        await Assert.ThrowsAsync<ValidationException>(() => objects.CreateOrAlterViewAsync(nowhere, "s", new ViewInfo { Name = "v\u0001", Definition = "SELECT 1" }));
        await Assert.ThrowsAsync<ValidationException>(() => objects.CreateOrAlterEventAsync(nowhere, "s",
            new EventInfo { Name = "e", IsRecurring = true, IntervalValue = 1, IntervalUnit = "HOUR DO SELECT 1", Statement = "SELECT 1" }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => admin.CreateDatabaseAsync(new CreateDatabaseRequest { ConnectionId = nowhere, DatabaseName = "mv5_x" }));
    }

    [Fact]
    public async Task A_foreign_key_to_another_schema_kept_as_the_designer_rows_send_it_is_unchanged()
    {
        var other = _fx.Database + "_ref";
        await _fx.ExecAsync($"CREATE DATABASE `{other}`; CREATE TABLE `{other}`.parent (id INT PRIMARY KEY);" +
            $"CREATE TABLE x_child (id INT PRIMARY KEY, pid INT, CONSTRAINT x_fk FOREIGN KEY (pid) REFERENCES `{other}`.parent (id))");
        try
        {
            var original = await _designer.LoadDesignAsync(_fx.ConnectionId, _fx.Database, "x_child");
            var proposed = await _designer.LoadDesignAsync(_fx.ConnectionId, _fx.Database, "x_child");
            var key = proposed!.ForeignKeys[0];
            proposed.ForeignKeys = [new ForeignKeyInfo { Name = key.Name, Columns = key.Columns, ReferencedTable = key.ReferencedTable,
                ReferencedColumns = key.ReferencedColumns, OnDelete = key.OnDelete, OnUpdate = key.OnUpdate }];

            Assert.Equal(string.Empty, await _designer.GenerateScriptAsync(original, proposed));
        }
        finally
        {
            await _fx.ExecAsync($"DROP TABLE x_child; DROP DATABASE `{other}`");
        }
    }
}
